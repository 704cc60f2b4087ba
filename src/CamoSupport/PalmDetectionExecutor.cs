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
                // The executor handle goes first, while the context and device it uses are still
                // held. The finally block ensures they are disposed even when it throws.
                try
                {
                    _executor.Dispose();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
            else
                base.Dispose(false);
        }
    }
}
