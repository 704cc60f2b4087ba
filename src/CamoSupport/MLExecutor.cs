using System;
using System.Runtime.ExceptionServices;
using cnn;

#pragma warning disable 1591

namespace CamoSupport
{
    /// <summary>
    /// The Machine Learning Executor.
    /// </summary>
    public class MLExecutor
        : IDisposable
    {
        /// <summary>
        /// The device.
        /// </summary>
        protected readonly DeviceHandle Device;

        /// <summary>
        /// The device context.
        /// </summary>
        protected readonly DeviceContextHandle DeviceContext;

        public void ConfigureSession()
        {
        }

        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // Nothing is done on the finalizer path, because each handle has its own finalizer.
            if (disposing)
            {
                // The context is disposed before the device it belongs to. The finally block still
                // disposes the device if context disposal throws.
                try
                {
                    DeviceContext.Dispose();
                }
                finally
                {
                    Device.Dispose();
                }
            }
        }

        /// <summary>
        /// Disposes the machine learning executor.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
