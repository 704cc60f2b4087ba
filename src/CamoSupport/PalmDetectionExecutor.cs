using cnn;
using System.Runtime.ExceptionServices;

#pragma warning disable 1591
namespace CamoSupport
{
    /// <summary>
    /// The Palm Detection Executor.
    /// </summary>
    public class PalmDetectionExecutor
        : MLExecutor
    {
        private readonly PalmDetectionHandle _executor;

        public unsafe PalmDetectionExecutor(VideoDevice device) : base(device)
        {
            _executor = new PalmDetectionHandle();
            cnn.PalmDetectionExecutor* executor = (cnn.PalmDetectionExecutor*)NativeMethods.New((ulong)sizeof(cnn.PalmDetectionExecutor));
            _executor.op_Assign(NativeMethods.PalmDetectionExecutor_init(executor, Device.Get(), DeviceContext.Get()));
        }

        public void ConfigurePalmDetection()
        {
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The context and device go first. The finally block ensures the executor handle
                // is disposed even when the base throws.
                try
                {
                    base.Dispose(disposing);
                }
                finally
                {
                    _executor.Dispose();
                }
            }
            else
                base.Dispose(false);
        }
    }
}
