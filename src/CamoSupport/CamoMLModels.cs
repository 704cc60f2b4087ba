/*
 * Defines an abstract MLModel base that owns a Direct3D 12 device handle and runs native queries
 * on the model a subclass supplies. Four concrete models each build and own one native model
 * object through their own handle class. Each concrete CreateModel allocates a fixed-size native
 * block and runs that type's native init on it. If init throws, the block is freed; otherwise the
 * result is stored in the handle. Explicit disposal releases the base's device handle before the
 * model handle, and a finally block makes sure the model handle is still disposed if the base
 * throws.
 */
using System;

internal partial class D3D12DeviceHandle : IDisposable
{
    private unsafe ID3D12Device* Ptr;

    public unsafe ID3D12Device* op_Implicit()
    {
        return Ptr;
    }

    /// <summary>
    /// Returns the same pointer as op_Implicit, again without adding a reference.
    /// </summary>
    public unsafe ID3D12Device* op_MemberSelection()
    {
        return Ptr;
    }

    ~D3D12DeviceHandle()
    {
        Dispose(false);
    }

    /// <summary>
    /// Release runs on explicit disposal and on finalization, except for finalizers that run after
    /// the runtime has started shutting down.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Release();
        }
        else if (!Environment.HasShutdownStarted)
        {
            Release();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

namespace CamoSupport
{
    public abstract partial class MLModel : IDisposable
    {
        /// <summary>
        /// Each subclass builds its native object here for the given backend and options. GetModel
        /// must then return that object as the base cnn.MLModel pointer used by the shared queries.
        /// </summary>
        protected abstract void CreateModel(cnn.MLBackend backend, cnn.MLOptions options);
        protected abstract unsafe cnn.MLModel * GetModel();

        /// <summary>
        /// Released here only by Dispose(true). With disposing false, it is left to the handle's
        /// own finalizer.
        /// </summary>
        private readonly D3D12DeviceHandle _videoDevice;

        private string _videoDeviceDescription;

        /// <summary>
        /// Static, so one array is shared by every MLModel instance. The lock object below is
        /// likewise a single object for all instances.
        /// </summary>
        private static OpenvinoDevice[] _openvinoDevices;
        private static object _openvinoDevicesLock = new object();

        public unsafe bool NeedsQuantization {
           // Forwards whatever pointer the subclass's GetModel returns, so the result depends on
           // CreateModel having stored a model first.
           get { return NativeMethods.MLModel_needsQuantization(GetModel()); }
        }

        public string VideoDeviceDescription {
            get { return _videoDeviceDescription; }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _videoDevice.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

internal partial class BgSegmentationModelHandle : IDisposable
{
    protected unsafe cnn.BgSegmentationMLModel* Ptr;

    public unsafe cnn.BgSegmentationMLModel* op_Implicit()
    {
        return Ptr;
    }

    ~BgSegmentationModelHandle()
    {
        Dispose(false);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Release();
        }
        else if (!Environment.HasShutdownStarted)
        {
            Release();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

namespace CamoSupport
{
    public partial class BgSegmentationModel : MLModel
    {
        internal readonly BgSegmentationModelHandle _model;

        protected override unsafe void CreateModel(cnn.MLBackend backend, cnn.MLOptions options)
        {
            // Allocates raw storage before init. The same size, 24, is passed to Delete below so
            // the free matches this allocation.
            cnn.BgSegmentationMLModel * tmp = (cnn.BgSegmentationMLModel *)NativeMethods.New(24);
            cnn.BgSegmentationMLModel * model;

            try {
                // A null allocation skips init and leaves model null, which is still stored below.
                // Otherwise init builds the object in tmp, and its return value is what gets kept.
                model = (tmp == null) ? null : NativeMethods.BgSegmentationMLModel_init(tmp, backend, options);
            }
            catch {
                // Frees the raw block only when init throws, then rethrows the original exception
                // unchanged.
                NativeMethods.Delete(tmp, 24);

                throw;
            }

            _model.op_Assign(model);
        }

        protected override unsafe cnn.MLModel * GetModel() {
            // Upcasts the type-specific pointer to the base cnn.MLModel pointer that
            // NeedsQuantization passes to native code.
            return (cnn.MLModel *)_model.op_Implicit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // The base releases the Direct3D 12 device handle first. The finally block
                    // below still disposes the model handle if that throws.
                    base.Dispose(true);
                }
                finally
                {
                    _model.Dispose();
                }
            }
            else
            {
                // On the finalizer path only the base is called, and the model handle is left to
                // its own finalizer.
                base.Dispose(false);
            }
        }
    }
}

internal partial class FaceDetectionModelHandle : IDisposable
{
    /// <summary>
    /// Same handle pattern as BgSegmentationModelHandle, for the face detection model.
    /// </summary>
    protected unsafe cnn.FaceDetectionMLModel* Ptr;

    public unsafe cnn.FaceDetectionMLModel* op_Implicit()
    {
        return Ptr;
    }

    ~FaceDetectionModelHandle()
    {
        Dispose(false);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Release();
        }
        else if (!Environment.HasShutdownStarted)
        {
            Release();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

namespace CamoSupport
{
    public partial class FaceDetectionModel : MLModel
    {
        internal readonly FaceDetectionModelHandle _model;

        protected override unsafe void CreateModel(cnn.MLBackend backend, cnn.MLOptions options)
        {
            // Same allocate, init, and free-on-throw sequence as BgSegmentationModel, using the
            // face detection init.
            cnn.FaceDetectionMLModel * tmp = (cnn.FaceDetectionMLModel *)NativeMethods.New(24);
            cnn.FaceDetectionMLModel * model;

            try {
                model = (tmp == null) ? null : NativeMethods.FaceDetectionMLModel_init(tmp, backend, options);
            }
            catch {
                NativeMethods.Delete(tmp, 24);

                throw;
            }

            _model.op_Assign(model);
        }

        protected override unsafe cnn.MLModel * GetModel() {
            return (cnn.MLModel *)_model.op_Implicit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // The device handle is released before the model handle, and the finally block
                    // keeps the model release even if this throws.
                    base.Dispose(true);
                }
                finally
                {
                    _model.Dispose();
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}

internal partial class PalmDetectionModelHandle : IDisposable
{
    /// <summary>
    /// Same handle pattern, for the palm detection model.
    /// </summary>
    protected unsafe cnn.PalmDetectionMLModel* Ptr;

    public unsafe cnn.PalmDetectionMLModel* op_Implicit()
    {
        return Ptr;
    }

    ~PalmDetectionModelHandle()
    {
        Dispose(false);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Release();
        }
        else if (!Environment.HasShutdownStarted)
        {
            Release();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

namespace CamoSupport
{
    public partial class PalmDetectionModel : MLModel
    {
        internal readonly PalmDetectionModelHandle _model;

        protected override unsafe void CreateModel(cnn.MLBackend backend, cnn.MLOptions options)
        {
            // Same sequence as the other models. A null tmp leaves model null without calling
            // PalmDetectionMLModel_init.
            cnn.PalmDetectionMLModel * tmp = (cnn.PalmDetectionMLModel *)NativeMethods.New(24);
            cnn.PalmDetectionMLModel * model;

            try {
                model = (tmp == null) ? null : NativeMethods.PalmDetectionMLModel_init(tmp, backend, options);
            }
            catch {
                NativeMethods.Delete(tmp, 24);

                throw;
            }

            _model.op_Assign(model);
        }

        protected override unsafe cnn.MLModel * GetModel() {
            return (cnn.MLModel *)_model.op_Implicit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Same release order as the other models: base device handle first, then the
                    // model handle in finally.
                    base.Dispose(true);
                }
                finally
                {
                    _model.Dispose();
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}

internal partial class HandLandmarkModelHandle : IDisposable
{
    /// <summary>
    /// Same handle pattern, for the hand landmark model.
    /// </summary>
    protected unsafe cnn.HandLandmarkMLModel* Ptr;

    public unsafe cnn.HandLandmarkMLModel* op_Implicit()
    {
        return Ptr;
    }

    ~HandLandmarkModelHandle()
    {
        Dispose(false);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            Release();
        }
        else if (!Environment.HasShutdownStarted)
        {
            Release();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

namespace CamoSupport
{
    public struct HandLandmarkResult
    {
        public float Confidence;
        public float RightHandConfidence;
        /// <summary>
        /// Each entry is a pair of floats. In a default-constructed struct this array is null.
        /// </summary>
        public Tuple<float, float>[] Landmarks;

        public bool LeftHanded {
           // Threshold at 0.5: a RightHandConfidence of 0.3 gives true, while exactly 0.5 or 0.9
           // gives false.
           get { return (RightHandConfidence < 0.5f); }
        }
    }

    public partial class HandLandmarkModel : MLModel
    {
        internal readonly HandLandmarkModelHandle _model;

        protected override unsafe void CreateModel(cnn.MLBackend backend, cnn.MLOptions options)
        {
            cnn.HandLandmarkMLModel * tmp = (cnn.HandLandmarkMLModel *)NativeMethods.New(24);
            cnn.HandLandmarkMLModel * model;

            try {
                // Same sequence as the other models, using HandLandmarkMLModel_init on the 24-byte
                // block.
                model = (tmp == null) ? null : NativeMethods.HandLandmarkMLModel_init(tmp, backend, options);
            }
            catch {
                NativeMethods.Delete(tmp, 24);

                throw;
            }

            _model.op_Assign(model);
        }

        protected override unsafe cnn.MLModel * GetModel() {
            return (cnn.MLModel *)_model.op_Implicit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Device handle first, then the model handle in finally, matching the other
                    // models.
                    base.Dispose(true);
                }
                finally
                {
                    _model.Dispose();
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
