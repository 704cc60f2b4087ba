/*
 * Wraps Media Foundation access to UVC cameras. UVCDeviceEntry, UVCDeviceReader and
 * UVCDeviceControl each hold native COM pointers plus device strings, and each reaches its own
 * Destroy from both Dispose and the finalizer path. MediaFoundation.Startup starts the platform
 * only once behind a static lock. UVCPropertyRange carries the limits of one camera property, and
 * failures take the form of MediaFoundationException or its NoSupportedFormatsException subtype.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using msclr;

namespace CamoSupport.UVC
{
    public partial class UVCDeviceReader : IDisposable
    {
        public string Path
        {
            get
            {
                return _Path;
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
        /// Suppressing finalization after Destroy keeps the finalizer from running Destroy again.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        private string _Path;

        private unsafe IMFDXGIDeviceManager* DeviceManager;

        private unsafe IMFSourceReader* SourceReader;

        private unsafe DeviceReaderCallback* Callback;

        private WaitHandle FrameEvent;

        private bool Bt709;

        private int _OutputHeight;

        private int _OutputWidth;

        private long DebugVideoLastSampleEndTime;

        /// <summary>
        /// Static, so a value set here applies to every reader at once.
        /// </summary>
        public static string OverrideVideo;
    }

    /// <summary>
    /// Plain holder for one property's limits: Min, Max, Step and Default, plus whether automatic
    /// and manual control are offered. For example, Min 0, Max 255 and Step 1 allow 256 settings.
    /// </summary>
    public class UVCPropertyRange
    {
        public UVCPropertyRange(int min, int max, int step, int @default, [MarshalAs(UnmanagedType.U1)] bool supportsAuto, [MarshalAs(UnmanagedType.U1)] bool supportsManual)
        {
            this.Min = min;
            this.Max = max;
            this.Step = step;
            this.Default = @default;
            this.SupportsAuto = supportsAuto;
            this.SupportsManual = supportsManual;
        }

        public int Default;

        public int Max;

        public int Min;

        public int Step;

        public bool SupportsAuto;

        public bool SupportsManual;
    }

    public partial class UVCDeviceControl : IDisposable
    {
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

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public string Name
        {
            get
            {
                return _Name;
            }
        }

        public string Path
        {
            get
            {
                return _Path;
            }
        }

        private string _Name;

        private string _Path;

        /// <summary>
        /// The media source plus the DirectShow camera-control and video-proc-amp interfaces used
        /// to read and set camera and image properties.
        /// </summary>
        private unsafe IMFMediaSource* MediaSource;

        private unsafe IAMCameraControl* CameraControl;

        private unsafe IAMVideoProcAmp* VideoProcAmp;
    }

    public partial class UVCDeviceEntry : IDisposable
    {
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

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        public string Name
        {
            get
            {
                return DeviceName;
            }
        }

        public string Path
        {
            get
            {
                return DevicePath;
            }
        }

        private unsafe IMFActivate* Activate;

        private string DeviceName;

        private string DevicePath;

        private object ActivationLock;
    }

    /// <summary>
    /// Process-wide startup guard for Media Foundation. Instances carry no state; everything lives
    /// in the static fields.
    /// </summary>
    public class MediaFoundation
    {
        /// <summary>
        /// The lock stops concurrent first calls from both starting Media Foundation. HasStarted is
        /// set only after check_mf_result returns, so if that check throws, the flag stays false
        /// and the next call tries again.
        /// </summary>
        public static void Startup()
        {
            using (msclr.@lock startupLock = new msclr.@lock(StartupLock))
            {
                if (!HasStarted)
                {
                    Module1.check_mf_result(Module1.MFStartup(0x00020070u, 0u), "Media Foundation not available.");
                    HasStarted = true;
                }
            }
        }

        public MediaFoundation()
        {
        }

        private static object StartupLock = new object();

        private static bool HasStarted = false;
    }

    /// <summary>
    /// Base exception for Media Foundation failures, with or without an inner exception.
    /// </summary>
    public class MediaFoundationException : Exception
    {
        public MediaFoundationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public MediaFoundationException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Fixed-message subtype, so callers can catch the no-usable-output-format case apart from
    /// other failures.
    /// </summary>
    public class NoSupportedFormatsException : MediaFoundationException
    {
        public NoSupportedFormatsException() : base("No supported output formats.")
        {
        }
    }
}

namespace CamoSupport
{
    public partial class MFMonitor : IDisposable
    {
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

        public readonly WaitHandle ReportAvailableEvent;

        private bool MFStarted;

        private bool MonitorStarted;

        private unsafe IMFSensorActivityMonitor* ActivityMonitor;

        private unsafe IMFShutdown* ActivityMonitorShutdown;

        private unsafe MFMonitorCallback* Callback;
    }
}
