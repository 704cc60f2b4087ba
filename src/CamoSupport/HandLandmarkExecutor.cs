using cnn;
using System.Runtime.ExceptionServices;

#pragma warning disable 1591
namespace CamoSupport
{
    /// <summary>
    /// The Hand Landmark Executor.
    /// </summary>
    public class HandLandmarkExecutor
        : MLExecutor
    {
        private readonly HandLandmarkHandle _executor;

        public unsafe HandLandmarkExecutor(VideoDevice device) : base(device)
        {
            _executor = new HandLandmarkHandle();
            cnn.HandLandmarkExecutor* executor = (cnn.HandLandmarkExecutor*)NativeMethods.New((ulong)sizeof(cnn.HandLandmarkExecutor));
            _executor.op_Assign(NativeMethods.HandLandmarkExecutor_init(executor, Device.Get(), DeviceContext.Get()));
        }

        public void ConfigureHandLandmark()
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
                // held. The finally block still has the base release them on failure.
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
