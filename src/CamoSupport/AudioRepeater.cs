using System;
using System.Threading;

namespace CamoSupport
{
    /// <summary>
    /// A mic that's currently available and its string id.
    /// </summary>
    public class MicEntry
    {
        public MicEntry(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id;
        public string Name;
    }

    /// <summary>
    /// Represents all state necessary to copy data from a mic and send it to a sink.
    /// </summary>
    public partial class AudioRepeater : IDisposable
    {
        public event AudioRepeaterErrorHandler OnError;

        public event AudioRepeaterDynamicDelayChangeHandler OnDynamicDelayChanged;

        protected void RaiseOnError(AudioException exception)
        {
            // Handlers run on whichever thread raises the error.
            OnError?.Invoke(exception);
        }

        protected void RaiseOnDynamicDelayChanged(int delayMs)
        {
            OnDynamicDelayChanged?.Invoke(delayMs);
        }

        /// <summary>
        /// Guards Impl. Every read of Impl in this class happens inside this lock.
        /// </summary>
        private object Lock = new object();
        private object SessionId = new object();

        // Managed; Permanent
        private string MicId;

        // Managed; Changeable
        private int DelayMs;
        private bool DriverInstalled;

        // Unmanaged; Destroyable
        private unsafe AudioRepeaterImpl* Impl;

        private RegisteredWaitHandle ErrorWaitHandle;
        private RegisteredWaitHandle DynamicDelayWaitHandle;

        public AudioRepeater(string micId, int delayMs, bool driverFound)
        {
            // Only settings are stored here. Impl stays null, so until it is set SetRecording does
            // nothing and GetSampleRate returns null.
            MicId = micId;
            DelayMs = delayMs;
            DriverInstalled = driverFound;
        }

        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        protected virtual void Dispose(bool disposing)
        {
            // Stop does the teardown. Nothing runs on the finalizer path.
            if (disposing)
            {
                Stop();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Tells the driver the current recording state to avoid outputting audio unless we're
        /// currently recording.
        /// </summary>
        public unsafe void SetRecording(bool recording)
        {
            lock (Lock)
            {
                // A null Impl means there is no active repeater. In that case the recording flag
                // is dropped, not remembered for later.
                if (Impl != null)
                    Impl->SetRecording(recording);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// If a sample rate is known for the input mic then it is returned, otherwise null is returned.
        /// </summary>
        public unsafe int? GetSampleRate()
        {
            lock (Lock)
            {
                if (Impl == null)
                {
                    GC.KeepAlive(this);
                    return null;
                }
                // Reads the first int of the native struct as the sample rate. This depends on
                // that field staying first in its layout.
                return *(int*) Impl;
            }
        }
    }
}
