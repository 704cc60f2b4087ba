using cnn;
using System.Runtime.ExceptionServices;

#pragma warning disable 1591
namespace CamoSupport
{
    /// <summary>
    /// The Face Detection Executor.
    /// </summary>
    public class FaceDetectionExecutor
        : MLExecutor
    {
        private readonly FaceDetectionHandle _executor;

        public unsafe FaceDetectionExecutor(VideoDevice device) : base(device)
        {
            _executor = new FaceDetectionHandle();
            cnn.FaceDetectionExecutor* executor = (cnn.FaceDetectionExecutor*)NativeMethods.New((ulong)sizeof(cnn.FaceDetectionExecutor));
            _executor.op_Assign(NativeMethods.FaceDetectionExecutor_init(executor, Device.Get(), DeviceContext.Get()));
        }

        public void ConfigureFaceDetection()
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
                // held. The finally block still has the base dispose them if that throws.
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
