/*
 * Constructors of the ML models and the cached list of OpenVINO devices. The base MLModel
 * constructor asks the video device for a Direct3D 12 device for DirectML and keeps the device's
 * description. Each model's constructor then makes its own handle and calls CreateModel with the
 * backend and the options converted by ToNative.
 */
using System.Collections.Generic;

namespace CamoSupport
{
    public abstract partial class MLModel
    {
        /// <summary>A Direct3D 12 device for DirectML on the video device's adapter.</summary>
        protected unsafe MLModel(VideoDevice device)
        {
            // Subclass constructors run after this, so the Direct3D 12 device exists before any
            // CreateModel call.
            _videoDevice = new D3D12DeviceHandle();
            ID3D12Device* d3d12;
            device.CreateDeviceForDML(&d3d12);
            // The handle takes the device pointer through op_Assign.
            _videoDevice.op_Assign(d3d12);
            _videoDeviceDescription = device.Description;
        }

        /// <summary>OpenVINO's devices, read once; VideoException when OpenVINO can't be used.</summary>
        public static OpenvinoDevice[] GetOpenvinoDevices()
        {
            // The lock keeps concurrent first calls from querying OpenVINO twice; later calls
            // return the same array.
            lock (_openvinoDevicesLock)
            {
                if (_openvinoDevices == null)
                {
                    List<cnn.OpenvinoDeviceInfo> found = new List<cnn.OpenvinoDeviceInfo>();
                    // A nonzero result throws and caches nothing, so the next call tries again.
                    if (cnn.Openvino.GetDevices(found) != 0)
                        throw new VideoException("OpenVINO is not available.");
                    _openvinoDevices = found.ConvertAll(d => new OpenvinoDevice(d.Name, d.Integrated)).ToArray();
                }
                return _openvinoDevices;
            }
        }

        internal static cnn.MLOptions ToNative(MLOptions options)
        {
            // Only OrtDisableCpuFallback is carried over; the example passes true for the two hand
            // models and false for the others.
            return new cnn.MLOptions(options.OrtDisableCpuFallback);
        }
    }

    public partial class BgSegmentationModel
    {
        public BgSegmentationModel(VideoDevice device, cnn.MLBackend backend, MLOptions options) : base(device)
        {
            // The handle is set before CreateModel, which works on it.
            _model = new BgSegmentationModelHandle();
            CreateModel(backend, ToNative(options));
        }
    }

    public partial class FaceDetectionModel
    {
        public FaceDetectionModel(VideoDevice device, cnn.MLBackend backend, MLOptions options) : base(device)
        {
            _model = new FaceDetectionModelHandle();
            CreateModel(backend, ToNative(options));
        }
    }

    public partial class PalmDetectionModel
    {
        public PalmDetectionModel(VideoDevice device, cnn.MLBackend backend, MLOptions options) : base(device)
        {
            _model = new PalmDetectionModelHandle();
            CreateModel(backend, ToNative(options));
        }
    }

    public partial class HandLandmarkModel
    {
        public HandLandmarkModel(VideoDevice device, cnn.MLBackend backend, MLOptions options) : base(device)
        {
            _model = new HandLandmarkModelHandle();
            CreateModel(backend, ToNative(options));
        }
    }
}
