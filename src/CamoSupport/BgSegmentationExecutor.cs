using System.Runtime.ExceptionServices;
using cnn;

// ReSharper disable once CheckNamespace
#pragma warning disable 1591
namespace CamoSupport
{
    /// <summary>
    /// The Background Segmentation Executor.
    /// </summary>
    public class BgSegmentationExecutor
        : MLExecutor
    {
        private readonly BgSegmentationHandle _executor;

        public unsafe BgSegmentationExecutor(VideoDevice device) : base(device)
        {
            _executor = new BgSegmentationHandle();
            cnn.BgSegmentationExecutor* executor = (cnn.BgSegmentationExecutor*)NativeMethods.New((ulong)sizeof(cnn.BgSegmentationExecutor));
            _executor.op_Assign(NativeMethods.BgSegmentationExecutor_init(executor, Device.Get(), DeviceContext.Get()));
        }

        public void ConfigureBgSegmentation()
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
                // The executor handle is disposed first, while the device and context it uses are
                // still held. The finally block disposes them even if that throws.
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
