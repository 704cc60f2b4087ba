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
                // The device and context are disposed first. The finally block disposes the
                // executor handle even if that throws.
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
