// Stand-in for the library's native CNN library (namespace cnn): models and executors keep the
// backend, options and device they were made with and infer nothing. OpenVINO's devices come from
// a small registry that a test or the example fills (default: one integrated "CPU").
using System.Collections.Generic;

namespace cnn
{
    public enum MLBackend { DirectML, OpenvinoCpu, OpenvinoGpu, OpenvinoNpu }

    public struct MLOptions
    {
        public bool OrtDisableCpuFallback;
        public MLOptions(bool ortDisableCpuFallback) { OrtDisableCpuFallback = ortDisableCpuFallback; }
    }

    public struct MLModel { public MLBackend Backend; public MLOptions Options; }
    public struct BgSegmentationMLModel { public MLModel Model; }
    public struct FaceDetectionMLModel { public MLModel Model; }
    public struct PalmDetectionMLModel { public MLModel Model; }
    public struct HandLandmarkMLModel { public MLModel Model; }

    public unsafe struct MLExecutor { public ID3D11Device5* Device; public ID3D11DeviceContext4* Context; }
    public struct BgSegmentationExecutor { public MLExecutor Executor; }
    public struct FaceDetectionExecutor { public MLExecutor Executor; }
    public struct PalmDetectionExecutor { public MLExecutor Executor; }
    public struct HandLandmarkExecutor { public MLExecutor Executor; }

    public class OpenvinoDeviceInfo
    {
        public string Name;
        public bool Integrated;
    }

    public static class Openvino
    {
        public static bool Available = true;
        public static readonly List<OpenvinoDeviceInfo> Registry = new List<OpenvinoDeviceInfo> { new OpenvinoDeviceInfo { Name = "CPU", Integrated = true } };

        /// <summary>Adds OpenVINO's devices to the list; nonzero when OpenVINO can't be loaded.</summary>
        public static int GetDevices(List<OpenvinoDeviceInfo> devices)
        {
            if (!Available) return -1;
            devices.AddRange(Registry);
            return 0;
        }
    }
}

internal static unsafe partial class NativeMethods
{
    public static cnn.BgSegmentationMLModel* BgSegmentationMLModel_init(cnn.BgSegmentationMLModel* p, cnn.MLBackend backend, cnn.MLOptions options) { p->Model = new cnn.MLModel { Backend = backend, Options = options }; return p; }
    public static cnn.FaceDetectionMLModel* FaceDetectionMLModel_init(cnn.FaceDetectionMLModel* p, cnn.MLBackend backend, cnn.MLOptions options) { p->Model = new cnn.MLModel { Backend = backend, Options = options }; return p; }
    public static cnn.PalmDetectionMLModel* PalmDetectionMLModel_init(cnn.PalmDetectionMLModel* p, cnn.MLBackend backend, cnn.MLOptions options) { p->Model = new cnn.MLModel { Backend = backend, Options = options }; return p; }
    public static cnn.HandLandmarkMLModel* HandLandmarkMLModel_init(cnn.HandLandmarkMLModel* p, cnn.MLBackend backend, cnn.MLOptions options) { p->Model = new cnn.MLModel { Backend = backend, Options = options }; return p; }

    /// <summary>Models for an NPU take quantized weights.</summary>
    public static bool MLModel_needsQuantization(cnn.MLModel* model) => model->Backend == cnn.MLBackend.OpenvinoNpu;

    public static cnn.BgSegmentationExecutor* BgSegmentationExecutor_init(cnn.BgSegmentationExecutor* p, ID3D11Device5* device, ID3D11DeviceContext4* context) { p->Executor = new cnn.MLExecutor { Device = device, Context = context }; return p; }
    public static cnn.FaceDetectionExecutor* FaceDetectionExecutor_init(cnn.FaceDetectionExecutor* p, ID3D11Device5* device, ID3D11DeviceContext4* context) { p->Executor = new cnn.MLExecutor { Device = device, Context = context }; return p; }
    public static cnn.PalmDetectionExecutor* PalmDetectionExecutor_init(cnn.PalmDetectionExecutor* p, ID3D11Device5* device, ID3D11DeviceContext4* context) { p->Executor = new cnn.MLExecutor { Device = device, Context = context }; return p; }
    public static cnn.HandLandmarkExecutor* HandLandmarkExecutor_init(cnn.HandLandmarkExecutor* p, ID3D11Device5* device, ID3D11DeviceContext4* context) { p->Executor = new cnn.MLExecutor { Device = device, Context = context }; return p; }
}
