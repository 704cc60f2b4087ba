/*
 * Drives GPU effect processing for camera frames through the NVIDIA Video Effects and AR
 * libraries, and holds small disposable wrappers used around them. NvidiaEffectManager owns a CUDA
 * stream and NvCVImage buffers. SetFrameTextures wraps Direct3D 11 textures into those buffers and
 * ValidateEffectsForInputFrame sets up both effect sets for a size. ProcessEffects copies the
 * input texture into a GPU buffer, runs the AR and then the video effects on it in place, and
 * copies the result, and optionally the mask, back out. SetFrameTextures, ProcessEffects and
 * Destroy serialize on one lock, and native statuses go through ErrorCheck, which reports a
 * nonzero code to ErrorDetectedEvent subscribers instead of throwing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using msclr;

namespace CamoSupport
{
    public partial class NvidiaVideoEffects : IDisposable
    {
        /// <summary>
        /// Zero means success and returns silently. Any other code is turned into the library's
        /// text for that status and handed to the subscribers together with the caller's lineNumber
        /// value. With no subscriber the failure is dropped, and nothing here throws.
        /// </summary>
        public unsafe void ErrorCheck(int lineNumber, int errorCode)
        {
            if (errorCode != 0)
            {
                // Copying the delegate to a local before the null test means an unsubscribe on
                // another thread between the test and the call cannot leave the invoked delegate
                // null.
                VideoErrorDetected videoErrorDetected = ErrorDetectedHandler;
                if (videoErrorDetected != null)
                {
                    videoErrorDetected(new string(Module1.NvCV_GetErrorStringFromCode((NvCV_Status)errorCode)), lineNumber);
                }
            }
        }

        /// <summary>
        /// Every flag gets its default and EffectStrength starts at 0.5, with high-quality
        /// segmentation on, before AllocateEffects runs.
        /// </summary>
        public NvidiaVideoEffects()
        {
            this.BackgroundSegmentationFrameLock = new object();
            this.DenoisingFrameLock = new object();
            this.Initialized = false;
            this.ResolutionSet = false;
            this.UseHighQualitySegmentation = true;
            this.UseAggressiveSuperResolutionFiltering = false;
            this.Destroyed = false;
            this.EffectStrength = 0.5f;
            AllocateEffects();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool AnyEffectActiveButNotReady()
        {
            bool result;
            if (!this.Initialized)
            {
                return false;
            }
            else
            {
                result = (Module1.IsEnabledButNotReady(this.MaskEffect) || Module1.IsEnabledButNotReady(this.ArtifactReductionEffect));
            }
            // Keeps this object reachable until the native calls above have returned, so
            // finalization cannot tear down the effect handles while they are still being read.
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// The quality flag is stored first. The mask effect is then marked not ready while holding
        /// the segmentation lock, so the change does not land while another holder of that lock is
        /// mid-frame.
        /// </summary>
        public unsafe void SetSegmentationQuality(bool highQuality)
        {
            this.UseHighQualitySegmentation = highQuality;
            Monitor.Enter(this.BackgroundSegmentationFrameLock);
            Module1.MarkNotReady(this.MaskEffect);
            Monitor.Exit(this.BackgroundSegmentationFrameLock);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Custom accessors combine and remove handlers on the private delegate field; Synchronized
        /// makes concurrent subscribe and unsubscribe calls on one instance run one at a time.
        /// </summary>
        public event NvidiaVideoEffects.VideoErrorDetected ErrorDetectedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                ErrorDetectedHandler = (VideoErrorDetected)global::System.Delegate.Combine(ErrorDetectedHandler, value);
                GC.KeepAlive(this);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                ErrorDetectedHandler = (VideoErrorDetected)global::System.Delegate.Remove(ErrorDetectedHandler, value);
                GC.KeepAlive(this);
            }
        }

        [SpecialName]
        protected void raise_ErrorDetectedEvent(string message, int lineNumber)
        {
            VideoErrorDetected videoErrorDetected = ErrorDetectedHandler;
            if (videoErrorDetected != null)
            {
                videoErrorDetected(message, lineNumber);
            }
        }

        private void FinalizeResources()
        {
            Destroy();
        }

        /// <summary>
        /// Disposing is true for an explicit Dispose and false from the finalizer; both paths end in
        /// Destroy.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Destroy();
            }
            else
            {
                this.FinalizeResources();
            }
        }

        /// <summary>
        /// Suppressing finalization after the explicit teardown keeps the finalizer from reaching
        /// Destroy a second time.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Native settings of the artifact-reduction effect; AnyEffectActiveButNotReady inspects it
        /// through Module1.
        /// </summary>
        public unsafe VideoEffectSettings* ArtifactReductionEffect;

        public uint ActiveUpscaleHeight;

        public uint ActiveUpscaleWidth;

        /// <summary>
        /// Native settings of the segmentation mask effect. NvidiaEffectManager.ProcessEffects also
        /// reads it to decide whether to copy the mask out.
        /// </summary>
        public unsafe VideoEffectSettings* MaskEffect;

        private NvidiaVideoEffects.VideoErrorDetected ErrorDetectedHandler;

        private unsafe NvCVImage* StageImg;

        private unsafe NvCVImage* MaskStageImg;

        private unsafe CUstream_st** VideoEffectsCudaStream;

        /// <summary>
        /// Taken by SetSegmentationQuality around marking the mask effect not ready.
        /// </summary>
        private object BackgroundSegmentationFrameLock;

        private object DenoisingFrameLock;

        private bool Initialized;

        private bool ResolutionSet;

        private bool UseHighQualitySegmentation;

        private bool UseAggressiveSuperResolutionFiltering;

        private bool Destroyed;

        private float EffectStrength;

        private int SetHeight;

        private int SetWidth;

        public delegate void VideoErrorDetected(string message, int lineNumber);
    }

    /// <summary>
    /// Callers must run SetFrameTextures before ProcessEffects, because ProcessEffects uses the
    /// stream and buffers that SetFrameTextures creates.
    /// </summary>
    public class NvidiaEffectManager : IDisposable
    {
        /// <summary>
        /// Both effect sets are created here. The native stream and image buffers wait for the
        /// first SetFrameTextures call.
        /// </summary>
        public NvidiaEffectManager()
        {
            FrameProcessingLock = new object();
            Initialized = false;
            AREffects = new NvidiaAR();
            VideoEffects = new NvidiaVideoEffects();
        }

        /// <summary>
        /// Records the size that EffectInitializationRequired later compares against, sets up the
        /// video effects and then the AR effects for it, and clears EffectsInitializing.
        /// </summary>
        public void ValidateEffectsForInputFrame(int width, int height)
        {
            FrameWidth = width;
            FrameHeight = height;
            VideoEffects.InitializeEffects(width, height);
            AREffects.InitializeEffects(width, height);
            EffectsInitializing = false;
        }

        /// <summary>
        /// One frame flows as map, transfer into InputBuffer and unmap for the input texture; then
        /// the AR effects and the video effects; then map, transfer and unmap for the output, and
        /// for the mask when its effect is enabled. ErrorCheck does not throw, so a failed step is
        /// reported and the later steps still run.
        /// </summary>
        public unsafe void ProcessEffects()
        {
            Monitor.Enter(FrameProcessingLock);

            // After Destroy the buffers are gone, so the lock is released and the frame is
            // skipped.
            if (Destroyed)
            {
                Monitor.Exit(FrameProcessingLock);
                GC.KeepAlive(this);
                return;
            }

            // Read input frame from hardware buffer
            ErrorCheck(178, (int)Module1.NvCVImage_MapResource(HardwareInputBuffer, *CUDAStream));
            // Each hardware image must be mapped before its transfer and unmapped after it. All
            // transfers use a scale of 1 and the shared CUDA stream.
            ErrorCheck(179, (int)Module1.NvCVImage_Transfer(HardwareInputBuffer, InputBuffer, 1f, *CUDAStream, StageImg));
            ErrorCheck(180, (int)Module1.NvCVImage_UnmapResource(HardwareInputBuffer, *CUDAStream));

            // Process
            AREffects.ProcessFrame(InputBuffer);
            // InputBuffer is both source and destination, so the video effects overwrite the frame
            // the AR effects just worked on. The mask goes to OutputMaskBuffer.
            VideoEffects.ProcessFrame(InputBuffer, InputBuffer, OutputMaskBuffer);

            // Write output frame to hardware buffer
            ErrorCheck(187, (int)Module1.NvCVImage_MapResource(OutputHardwareBuffer, *CUDAStream));
            ErrorCheck(188, (int)Module1.NvCVImage_Transfer(InputBuffer, OutputHardwareBuffer, 1f, *CUDAStream, StageImg));
            ErrorCheck(189, (int)Module1.NvCVImage_UnmapResource(OutputHardwareBuffer, *CUDAStream));

            // The mask texture is written only while the mask effect is enabled.
            if (Module1.IsEnabled(VideoEffects.MaskEffect))
            {
                ErrorCheck(194, (int)Module1.NvCVImage_MapResource(HardwareOutputMaskBuffer, *CUDAStream));
                ErrorCheck(195, (int)Module1.NvCVImage_Transfer(OutputMaskBuffer, HardwareOutputMaskBuffer, 1f, *CUDAStream, MaskStageImg));
                ErrorCheck(196, (int)Module1.NvCVImage_UnmapResource(HardwareOutputMaskBuffer, *CUDAStream));
            }

            Monitor.Exit(FrameProcessingLock);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Wraps the frame's textures for the effects: the stream and working buffers on the first
        /// call, and a texture again whenever its pointer differs from the one wrapped before.
        /// </summary>
        public unsafe void SetFrameTextures(VideoTexture input, VideoTexture output, VideoTexture mask)
        {
            lock (FrameProcessingLock)
            {
                if (Destroyed)
                {
                    return;
                }
                // A null stream pointer marks the first call. The stream and four image headers
                // are created together here, once per object.
                if (CUDAStream == null)
                {
                    CUDAStream = (CUstream_st**)NativeMethods.New((ulong)sizeof(CUstream_st*));
                    Check(NativeMethods.NvVFX_CudaStreamCreate(CUDAStream));
                    HardwareInputBuffer = NewImage();
                    InputBuffer = NewImage();
                    OutputMaskBuffer = NewImage();
                    OutputHardwareBuffer = NewImage();
                }
                // A texture whose pointer matches the last one wrapped costs nothing. A new one is
                // rewrapped, and InputBuffer and OutputMaskBuffer are resized to its resolution:
                // BGRA for the frame and a single alpha channel for the mask, both 8-bit and on
                // the GPU.
                if (input.GetTextureIntPtr() != PreviousFrameData)
                {
                    uint width = (uint)input.Resolution.Width, height = (uint)input.Resolution.Height;
                    Check(NativeMethods.NvCVImage_InitFromD3D11Texture(HardwareInputBuffer, input.Texture));
                    Check(NativeMethods.NvCVImage_Realloc(InputBuffer, width, height, NativeMethods.NVCV_BGRA, NativeMethods.NVCV_U8, NativeMethods.NVCV_CHUNKY, NativeMethods.NVCV_GPU, 1));
                    Check(NativeMethods.NvCVImage_Realloc(OutputMaskBuffer, width, height, NativeMethods.NVCV_A, NativeMethods.NVCV_U8, NativeMethods.NVCV_CHUNKY, NativeMethods.NVCV_GPU, 1));
                    InputBufferInitialized = true;
                    PreviousFrameData = input.GetTextureIntPtr();
                }
                // The output texture is rewrapped on the same pointer-change rule, without
                // resizing any working buffer.
                if (output.GetTextureIntPtr() != PreviousOutputFrameData)
                {
                    Check(NativeMethods.NvCVImage_InitFromD3D11Texture(OutputHardwareBuffer, output.Texture));
                    OutputBufferInitialized = true;
                    PreviousOutputFrameData = output.GetTextureIntPtr();
                }
                // Unlike input and output, a given mask texture is wrapped again on every call.
                // Its image header is created on first use.
                if (mask != null)
                {
                    if (HardwareOutputMaskBuffer == null)
                    {
                        HardwareOutputMaskBuffer = NewImage();
                    }
                    Check(NativeMethods.NvCVImage_InitFromD3D11Texture(HardwareOutputMaskBuffer, mask.Texture));
                }
                // Initialized turns true only here, so AnyEffectsActive and
                // EffectInitializationRequired report false until textures have been set once.
                Initialized = true;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Allocates a raw native block for one NvCVImage header. Destroy frees each such block
        /// with Delete using the same 64-byte size.
        /// </summary>
        private static unsafe NvCVImage* NewImage()
        {
            return (NvCVImage*)NativeMethods.New(64UL);
        }

        /// <summary>
        /// CallerLineNumber fills lineNumber with the caller's source position, so listeners can
        /// tell the steps in SetFrameTextures apart.
        /// </summary>
        private void Check(NvCV_Status status, [CallerLineNumber] int lineNumber = 0)
        {
            ErrorCheck(lineNumber, (int)status);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool AnyEffectsActive()
        {
            bool result;
            if (!Initialized)
            {
                return false;
            }
            else
            {
                result = (AREffects.AnyEffectsActive() || VideoEffects.AnyEffectEnabled());
            }
            GC.KeepAlive(this);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool EffectInitializationRequired(int width, int height)
        {
            bool result;
            if (Initialized && !Destroyed)
            {
                result = (width != FrameWidth || height != FrameHeight || VideoEffects.AnyEffectActiveButNotReady() || AREffects.AnyEffectsActiveButNotReady());
                GC.KeepAlive(this);
            }
            else
            {
                result = false;
            }
            return result;
        }

        public event NvidiaEffectManager.ErrorDetected ErrorDetectedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                ErrorDetectedHandler = (ErrorDetected)Delegate.Combine(ErrorDetectedHandler, value);
                GC.KeepAlive(this);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                ErrorDetectedHandler = (ErrorDetected)Delegate.Remove(ErrorDetectedHandler, value);
                GC.KeepAlive(this);
            }
        }

        [SpecialName]
        protected void raise_ErrorDetectedEvent(string message, int lineNumber)
        {
            ErrorDetected errorDetected = ErrorDetectedHandler;
            if (errorDetected != null)
            {
                errorDetected(message, lineNumber);
            }
        }

        /// <summary>
        /// The message is built before the subscriber check. With no subscriber a failing code is
        /// still converted, then dropped.
        /// </summary>
        private unsafe void ErrorCheck(int lineNumber, int errorCode)
        {
            if (errorCode != 0)
            {
                string message = new string(Module1.NvCV_GetErrorStringFromCode((NvCV_Status)errorCode));
                ErrorDetected errorDetected = ErrorDetectedHandler;
                if (errorDetected != null)
                {
                    errorDetected(message, lineNumber);
                }
            }
        }

        /// <summary>
        /// Teardown runs once: later calls return at the Destroyed test, and ProcessEffects and
        /// SetFrameTextures see the flag under the lock and skip their work. InputBuffer's pixel
        /// storage is released only when SetFrameTextures sized it. Each other header is released
        /// and its block freed only if it was created. The effect sets are disposed last.
        /// </summary>
        private unsafe void Destroy()
        {
            if (Destroyed)
            {
                return;
            }
            Destroyed = true;
            // Waiting on the frame lock lets a frame that is being processed finish before its
            // buffers are freed.
            Monitor.Enter(FrameProcessingLock);
            if (InputBufferInitialized)
            {
                Module1.NvCVImage_Dealloc(InputBuffer);
            }

            if (CUDAStream != null)
            {
                Module1.NvVFX_CudaStreamDestroy(*CUDAStream);
            }

            if (HardwareOutputMaskBuffer != null)
            {
                Module1.NvCVImage_Dealloc(HardwareOutputMaskBuffer);
                NativeMethods.Delete(HardwareOutputMaskBuffer, 64UL);
            }

            if (OutputHardwareBuffer != null)
            {
                Module1.NvCVImage_Dealloc(OutputHardwareBuffer);
                NativeMethods.Delete(OutputHardwareBuffer, 64UL);
            }

            if (OutputMaskBuffer != null)
            {
                Module1.NvCVImage_Dealloc(OutputMaskBuffer);
                NativeMethods.Delete(OutputMaskBuffer, 64UL);
            }

            if (HardwareInputBuffer != null)
            {
                Module1.NvCVImage_Dealloc(HardwareInputBuffer);
                NativeMethods.Delete(HardwareInputBuffer, 64UL);
            }

            if (VideoEffects != null)
            {
                VideoEffects.Dispose();
            }

            if (AREffects != null)
            {
                AREffects.Dispose();
            }

            Monitor.Exit(FrameProcessingLock);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Both branches call Destroy, so explicit disposal and finalization tear down the same
        /// way. The Destroyed flag turns a repeated call into an early return.
        /// </summary>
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

        public NvidiaAR AREffects;

        /// <summary>
        /// Cleared by ValidateEffectsForInputFrame.
        /// </summary>
        public bool EffectsInitializing;

        public NvidiaVideoEffects VideoEffects;

        private NvidiaEffectManager.ErrorDetected ErrorDetectedHandler;

        /// <summary>
        /// Serializes SetFrameTextures, ProcessEffects and Destroy over the native buffers below.
        /// </summary>
        private readonly object FrameProcessingLock;

        private unsafe NvCVImage* HardwareInputBuffer;

        private unsafe NvCVImage* InputBuffer;

        private unsafe NvCVImage* OutputHardwareBuffer;

        private unsafe NvCVImage* OutputMaskBuffer;

        private unsafe NvCVImage* HardwareOutputMaskBuffer;

        private unsafe NvCVImage* StageImg;

        private unsafe NvCVImage* MaskStageImg;

        private unsafe NvCVImage* UpscaleStageCPUImg;

        /// <summary>
        /// Native cell holding the CUDA stream handle. It is null until the first SetFrameTextures,
        /// which is how that method detects its first call.
        /// </summary>
        private unsafe CUstream_st** CUDAStream;

        /// <summary>
        /// Texture pointers last wrapped. A different pointer makes SetFrameTextures wrap the
        /// texture again.
        /// </summary>
        private IntPtr PreviousFrameData;

        private IntPtr PreviousOutputFrameData;

        private bool Initialized;

        private bool InputBufferInitialized;

        private bool OutputBufferInitialized;

        private bool OutputUpscaled;

        private bool Destroyed;

        /// <summary>
        /// Size last passed to ValidateEffectsForInputFrame.
        /// </summary>
        private int FrameWidth;

        private int FrameHeight;

        public delegate void ErrorDetected(string message, int lineNumber);
    }

    public partial class VideoFrame : IDisposable
    {
        public bool OnGpu
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return _OnGpu;
            }
        }

        private void FinalizeResources()
        {
            Destroy();
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.Destroy();
            }
            else
            {
                this.FinalizeResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        private bool _OnGpu;

        internal unsafe IMFSample* Sample;
    }

    /// <summary>
    /// Layout of a CPU frame buffer as VideoProcessor.ProcessCPU takes it: size in pixels, bytes
    /// per pixel, and RowPitch bytes per row.
    /// </summary>
    public struct FrameBufferDesc
    {
        /// <summary>
        /// bbp is stored as BytesPerPixel. For example, width 1920, 4 bytes per pixel and pitch
        /// 7680 describe rows with no padding, since 1920 × 4 = 7680.
        /// </summary>
        public FrameBufferDesc(int width, int height, int bbp, int pitch)
        {
            Width = width;
            Height = height;
            BytesPerPixel = bbp;
            RowPitch = pitch;
        }

        public int Width;

        public int Height;

        public int BytesPerPixel;

        public int RowPitch;
    }
}
