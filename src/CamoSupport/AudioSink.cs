using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

#pragma warning disable 1591
namespace CamoSupport
{
    /// <summary>
    /// Sending audio packages to KsSin.sys
    /// </summary>
    public partial class AudioSink : IDisposable
    {
        // Managed structs
        private unsafe KsDriver* _driver;
        private unsafe KsServicePin* _pin;

        // Scalars
        private uint _packageSize;

        // Buffers
        private unsafe byte* _buffer;

        // Handles
        private unsafe void* _event;

        // Managed fields
        private int _bufferDuration;
        private bool _running;

        /// <summary>
        /// The audio buffer is running.
        /// </summary>
        public bool Running => _running;

        [DllImport("kernel32.dll")]
        private static extern unsafe uint WaitForSingleObject(void* handle, uint milliseconds);

        /// <summary>
        /// Waits INDEFINITELY until sink driver allows another sample to be sent.
        /// </summary>
        public unsafe void WaitForWriteTime()
        {
            // Deliberately not checking for KsDriver being null. You should not be calling WaitForWriteTime
            // if destroy had been called.
            if (_running)
            {
                // uint.MaxValue is INFINITE, so this blocks until the event signals. Zero is
                // WAIT_OBJECT_0; any other result, including WAIT_FAILED, throws.
                if (WaitForSingleObject(_event, uint.MaxValue) != 0u)
                {
                    throw new AudioException("Unexpected result waiting for audio event.");
                }
            }
            GC.KeepAlive(this);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // Both branches call Close, so Close must also be able to run on the finalizer thread.
            if (disposing)
            {
                Close();
            }
            else
            {
                Close();
            }
        }

        ~AudioSink()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
