using System;
using System.Runtime.ExceptionServices;

namespace CamoSupport
{
    /// <summary>
    /// Owner and reference to an memory buffer.
    /// Memory is freed on Release();
    /// </summary>
    public class MemorySample : IDisposable
    {
        /// <summary>
        /// Maximum bytes in the buffer (does not change over time).
        /// </summary>
        public readonly int MaxLength;

        /// <remarks>Only stored here so we can ensure it lives as long as the buffer</remarks>
        private readonly DecodedSampleHandle Sample;

        /// <remarks>Stored here so it lives as long as whoever needs it.</remarks>
        private readonly MediaBufferHandle Buffer;

        public void FlushSample()
        {
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // There is no finalizer here; each handle finalizes itself.
            if (disposing)
            {
                // The buffer is released before the sample it came from. The finally block still
                // releases the sample if that throws.
                try
                {
                    Buffer.Dispose();
                }
                finally { Sample.Dispose(); }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
