/*
 * Runs NvAR face detection on video frames and publishes the head box for other code to read.
 * InitializeEffects must come before ProcessFrame: it creates the CUDA stream and the face
 * detection settings, and it reloads the feature whenever the frame size changes. ProcessFrame
 * runs the feature under FaceDetectionLock and writes the four head fields under GazeRedirectLock.
 * Native status codes are turned into ErrorDetectedEvent calls and are never thrown. Destroy frees
 * everything once, from Dispose or from the finalizer.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

#pragma warning disable 1591
namespace CamoSupport
{
    /// <summary>
    /// Hooks up NvidiaAr, an unmanaged library that uses machine learning to stylize an input image stream.
    /// </summary>
    public class NvidiaAR : IDisposable
    {
        /// <summary>
        /// When the center of the head is X pixels away from a target position, Y pixels away from a target
        /// position then this query describes how many pixels need to be moved to get into the right place.
        /// </summary>
        // Do not set or clear before taking GazeRedirectLock
        public float HeadXCenter = -1f; // -1 means no face
        /// <summary>
        /// ProcessFrame writes this together with the other three head fields, all under
        /// GazeRedirectLock.
        /// </summary>
        public float HeadYCenter = -1f; // -1 means no face
        /// <summary>
        /// Width and height stay 0 when no face was found.
        /// </summary>
        public float HeadWidth = 0;
        public float HeadHeight = 0;

        // FAILURE SENTINALS
        public delegate void ErrorDetected(string message, int lineNumber);

        /// <summary>
        /// Raised by ErrorCheck with the NvCV error text and the line of the Check call that
        /// failed.
        /// </summary>
        public event ErrorDetected ErrorDetectedEvent;

        protected void RaiseErrorDetectedEvent(string message, int lineNumber)
        {
            ErrorDetectedEvent?.Invoke(message, lineNumber);
        }

        // LOCKS
        private object GazeRedirectLock = new object();

        /// <summary>
        /// Guards the face detection settings and handle. InitializeEffects and Destroy take
        /// GazeRedirectLock first and this lock second, and ProcessFrame never holds both at once,
        /// so no thread waits on them in reverse order.
        /// </summary>
        private object FaceDetectionLock = new object();


        // LIFETIME TRACKING
        private bool Initialized = false;
        /// <summary>
        /// Both sizes start at 0, so the first InitializeEffects call with a real size marks face
        /// detection as needing a load.
        /// </summary>
        private int FrameWidth;
        private int FrameHeight;
        private float UpscaleFactor = 1f;
        /// <summary>
        /// Once set, InitializeEffects and ProcessFrame return without touching native state.
        /// </summary>
        private bool Destroyed = false;

        // UNMANAGED OBJECTS
        // FaceDetection
        private unsafe AREffectSettings* FaceDetection;
        // GazeRedirection
        private unsafe AREffectSettings* GazeRedirection;

        // Unmanaged buffers
        private unsafe NvCVImage* ARStageImage;

        // CUDA Streams
        private unsafe CUstream_st** ARCudaStream;

        /// <summary>
        /// Both branches call Destroy, which returns at once on any call after the first.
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


        unsafe void ErrorCheck(int lineNumber, int errorCode)
        {
            // Code 0 means success. Any other code is looked up as text and reported through the
            // event, and the caller carries on.
            if (errorCode != 0)
            {
                var errorMessage = new string(Module1.NvCV_GetErrorStringFromCode((NvCV_Status)errorCode));
                ErrorDetectedEvent?.Invoke(errorMessage, lineNumber);
            }
        }

        ~NvidiaAR()
        {
            // Calls Destroy directly, so the finalizer thread may wait here for a frame that is
            // still being processed to finish.
            Destroy();
        }

        private unsafe void Destroy()
        {
            // Destroyed is set before the locks are taken, so a second call returns at once.
            if (Destroyed)
            {
                return;
            }
            Destroyed = true;
            // Locks are taken in the same order as in InitializeEffects, so freeing waits until a
            // running initialization or frame has finished.
            System.Threading.Monitor.Enter(GazeRedirectLock);
            System.Threading.Monitor.Enter(FaceDetectionLock);

            // Processing Algos
            if (FaceDetection != null)
            {
                Module1.NvAR_Destroy(FaceDetection);
                if (FaceDetection != null)
                {
                    Module1.NvAR_Release(FaceDetection);
                }
            }

            // The null check covers an effect that was never created, for example when Destroy
            // runs before InitializeEffects.
            if (GazeRedirection != null)
            {
                Module1.NvAR_Destroy(GazeRedirection);
                if (GazeRedirection != null)
                {
                    Module1.NvAR_Release(GazeRedirection);
                }
            }

            // Processing Streams
            if (ARCudaStream != null)
            {
                // The stream is read through the pointer before the pointer slot allocated in
                // InitializeEffects is freed.
                Module1.NvAR_CudaStreamDestroy(*ARCudaStream);
                NativeMethods.Delete(ARCudaStream, 8);
            }

            // Buffers

            if (ARStageImage != null)
            {
                // The image contents are freed before the block that holds the image struct.
                Module1.NvCVImage_Dealloc(ARStageImage);
                NativeMethods.Delete(ARStageImage, 64);
            }

            System.Threading.Monitor.Exit(GazeRedirectLock);
            System.Threading.Monitor.Exit(FaceDetectionLock);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// CallerLineNumber fills in the line of each Check call, so the event names the call site
        /// that failed.
        /// </summary>
        private void Check(NvCV_Status status, [System.Runtime.CompilerServices.CallerLineNumber] int lineNumber = 0)
        {
            ErrorCheck(lineNumber, (int)status);
        }

        /// <summary>
        /// Creates and loads face detection, which gives the head position; it is loaded again when
        /// the frame size changes.
        /// </summary>
        public unsafe void InitializeEffects(int width, int height)
        {
            // Same lock order as Destroy, so initialization and teardown cannot interleave.
            lock (GazeRedirectLock)
            {
                lock (FaceDetectionLock)
                {
                    if (Destroyed)
                    {
                        return;
                    }
                    if (!Initialized)
                    {
                        // The first call allocates a slot for the stream pointer, creates the
                        // stream in it, and allocates the enabled face detection settings. Later
                        // calls skip this block.
                        ARCudaStream = (CUstream_st**)NativeMethods.New(8);
                        Check(NativeMethods.NvAR_CudaStreamCreate(ARCudaStream));
                        FaceDetection = (AREffectSettings*)NativeMethods.New((ulong)sizeof(AREffectSettings));
                        FaceDetection->Enabled = true;
                        Initialized = true;
                    }
                    // A new frame size clears Ready, so the feature is loaded again for it. For
                    // example, 1280x720 after 640x480 forces a reload.
                    if (width != FrameWidth || height != FrameHeight)
                    {
                        FaceDetection->Ready = false;
                        FrameWidth = width;
                        FrameHeight = height;
                    }
                    if (Module1.IsEnabledButNotReady(FaceDetection))
                    {
                        // The handle is created once and reused on later reloads.
                        if (FaceDetection->Handle == null)
                        {
                            Check(NativeMethods.NvAR_Create(NativeMethods.NvAR_Feature_FaceDetection, &FaceDetection->Handle));
                        }
                        // If creation failed the handle stays null and Ready keeps its false
                        // value, so the next call tries again.
                        if (FaceDetection->Handle != null)
                        {
                            Check(NativeMethods.NvAR_SetCudaStream(FaceDetection->Handle, "NvAR_Parameter_Config_CUDAStream", *ARCudaStream));
                            // The load status is both reported and used to set Ready, so a failed
                            // load leaves the effect not ready and it is retried on the next call.
                            NvCV_Status status = NativeMethods.NvAR_Load(FaceDetection->Handle);
                            Check(status);
                            FaceDetection->Ready = status == NvCV_Status.NVCV_SUCCESS;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs face detection on the frame and sets the head box: its centre and size, or -1 and 0
        /// when there is no face.
        /// </summary>
        public unsafe void ProcessFrame(NvCVImage* frame)
        {
            // Defaults for the no-face case. An early return below leaves the published head
            // fields as they were.
            float x = -1f, y = -1f, width = 0, height = 0;
            lock (FaceDetectionLock)
            {
                if (Destroyed || !Module1.IsEnabled(FaceDetection) || !FaceDetection->Ready)
                {
                    return;
                }
                NvAR_Rect box;
                // The output holds one box on this method's stack, so at most one face is
                // reported.
                NvAR_BBoxes boxes = new NvAR_BBoxes { boxes = &box, max_boxes = 1 };
                // Input and output are bound on every call, because the box's address changes with
                // each stack frame.
                Check(NativeMethods.NvAR_SetObject(FaceDetection->Handle, NativeMethods.NvAR_Parameter_Input_Image, frame, (ulong)sizeof(NvCVImage)));
                Check(NativeMethods.NvAR_SetObject(FaceDetection->Handle, NativeMethods.NvAR_Parameter_Output_BoundingBoxes, &boxes, (ulong)sizeof(NvAR_BBoxes)));
                Check(NativeMethods.NvAR_Run(FaceDetection->Handle));
                if (boxes.num_boxes > 0)
                {
                    // The centre is the box corner plus half its size. For example, x 100 and
                    // width 80 give 140; y 50 and height 60 give 80.
                    x = box.x + box.width / 2;
                    y = box.y + box.height / 2;
                    width = box.width;
                    height = box.height;
                }
            }
            // The results are published after FaceDetectionLock is released. All four are written
            // together, so a reader holding GazeRedirectLock sees a matching set.
            lock (GazeRedirectLock)
            {
                HeadXCenter = x;
                HeadYCenter = y;
                HeadWidth = width;
                HeadHeight = height;
            }
        }

        public unsafe bool AnyEffectsActive()
        {
            // Reads the settings pointers without taking either lock.
            return Module1.IsEnabled(FaceDetection) || Module1.IsEnabled(GazeRedirection);
        }

        public unsafe bool AnyEffectsActiveButNotReady()
        {
            // True while an enabled effect still has to load, for example after a frame size
            // change until NvAR_Load succeeds.
            return Module1.IsEnabledButNotReady(FaceDetection) || Module1.IsEnabledButNotReady(GazeRedirection);
        }

        public void Dispose()
        {
            Dispose(true);
            // Cancels the finalizer, which would only call Destroy again.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
