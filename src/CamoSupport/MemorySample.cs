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

        /// <summary>A sample with one memory buffer of maxLength bytes.</summary>
        public unsafe MemorySample(int maxLength)
        {
            MaxLength = maxLength;
            Sample = new DecodedSampleHandle();
            Buffer = new MediaBufferHandle();
            IMFSample* sample;
            IMFMediaBuffer* buffer;
            Module1.check_mf_result(NativeMethods.MFCreateSample(&sample), "Could not create a sample.");
            Sample.op_Assign(sample);
            Module1.check_mf_result(NativeMethods.MFCreateMemoryBuffer((uint)maxLength, &buffer), "Could not create a memory buffer.");
            Buffer.op_Assign(buffer);
            Module1.check_mf_result(sample->AddBuffer(buffer), "Could not add the buffer to the sample.");
        }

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
