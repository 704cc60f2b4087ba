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

        /// <summary>
        /// The video device's device and immediate context, as the interfaces the executors use.
        /// </summary>
        public unsafe MLExecutor(VideoDevice device)
        {
            Device = new DeviceHandle();
            DeviceContext = new DeviceContextHandle();
            ID3D11Device5* device5;
            ID3D11DeviceContext4* context4;
            if (device.Device->QueryInterface(typeof(ID3D11Device5).GUID, (void**)&device5) < 0)
                throw new HardwareNotSupportedException("The device does not support ID3D11Device5.");
            Device.op_Assign(device5);
            if (device.DeviceContext->QueryInterface(typeof(ID3D11DeviceContext4).GUID, (void**)&context4) < 0)
                throw new HardwareNotSupportedException("The device context does not support ID3D11DeviceContext4.");
            DeviceContext.op_Assign(context4);
        }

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
