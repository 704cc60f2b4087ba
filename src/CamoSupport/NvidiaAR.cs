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
        public float HeadYCenter = -1f; // -1 means no face
        public float HeadWidth = 0;
        public float HeadHeight = 0;

        // FAILURE SENTINALS
        public delegate void ErrorDetected(string message, int lineNumber);

        public event ErrorDetected ErrorDetectedEvent;

        protected void RaiseErrorDetectedEvent(string message, int lineNumber)
        {
            ErrorDetectedEvent?.Invoke(message, lineNumber);
        }

        // LOCKS
        private object GazeRedirectLock = new object();

        private object FaceDetectionLock = new object();


        // LIFETIME TRACKING
        private bool Initialized = false;
        private int FrameWidth;
        private int FrameHeight;
        private float UpscaleFactor = 1f;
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

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // Explicit disposal and finalization both run the same Destroy.
            if (disposing)
            {
                Destroy();
            }
            else
            {
                Destroy();
            }
        }


        /// <summary>
        /// Zero means success. Any other code is turned into its text and reported with the
        /// caller's line number; nothing is thrown.
        /// </summary>
        unsafe void ErrorCheck(int lineNumber, int errorCode)
        {
            if (errorCode != 0)
            {
                var errorMessage = new string(NvCVImage.NvCV_GetErrorStringFromCode(errorCode));
                ErrorDetectedEvent?.Invoke(errorMessage, lineNumber);
            }
        }

        ~NvidiaAR()
        {
            // Destroy takes both locks, so this finalizer waits while either lock is held
            // elsewhere.
            Destroy();
        }

        private unsafe void Destroy()
        {
            Destroyed = true;
            // Lock order is GazeRedirectLock, then FaceDetectionLock. Any other code that takes
            // both must use the same order, or the two can deadlock.
            System.Threading.Monitor.Enter(GazeRedirectLock);
            System.Threading.Monitor.Enter(FaceDetectionLock);

            // Processing Algos
            if (FaceDetection != null)
            {
                // Each effect is destroyed and then released while both locks are held, so no
                // frame processing can be using it.
                AREffectSettings.NvAR_Destroy(FaceDetection);
                if (FaceDetection != null)
                {
                    AREffectSettings.NvAR_Release(FaceDetection);
                }
            }

            if (GazeRedirection != null)
            {
                AREffectSettings.NvAR_Destroy(GazeRedirection);
                if (GazeRedirection != null)
                {
                    AREffectSettings.NvAR_Release(GazeRedirection);
                }
            }

            // Processing Streams
            if (ARCudaStream != null)
            {
                // The stream is destroyed before the slot holding it is freed, because the slot is
                // dereferenced to reach the stream.
                NvCVImage.NvAR_CudaStreamDestroy(*ARCudaStream);
                NativeHeap.Delete(ARCudaStream, 8);
            }

            // Buffers

            if (ARStageImage != null)
            {
                var stage = ARStageImage;
                // Pixel storage is deallocated through the image before the image struct itself is
                // deleted.
                NvCVImage.NvCVImage_Dealloc(stage);
                NativeHeap.Delete(stage, 64);
            }

            System.Threading.Monitor.Exit(GazeRedirectLock);
            System.Threading.Monitor.Exit(FaceDetectionLock);
            GC.KeepAlive(this);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
