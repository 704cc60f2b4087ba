/*
 * Tests the ML model and executor wrappers against the stub OpenVINO and adapter registries that
 * Fresh resets. They cover which backends quantize, how the OpenVINO device list is read and
 * cached, which devices count as compatible with a given adapter, and whether executors hold a
 * reference on the graphics device until they are disposed.
 */
using System;
using CamoSupport;
using Xunit;

namespace CamoSupport.Tests
{
    public class MLTests : Fresh
    {
        [Theory]
        [InlineData(cnn.MLBackend.DirectML, false)]
        [InlineData(cnn.MLBackend.OpenvinoGpu, false)]
        [InlineData(cnn.MLBackend.OpenvinoNpu, true)]
        public void ModelsQuantizeOnlyForAnNpu(cnn.MLBackend backend, bool quantized)
        {
            using VideoDevice device = new VideoDevice(null);
            MLModel[] models = { new BgSegmentationModel(device, backend, new MLOptions(false)), new FaceDetectionModel(device, backend, new MLOptions(true)),
                new PalmDetectionModel(device, backend, new MLOptions(false)), new HandLandmarkModel(device, backend, new MLOptions(true)) };
            foreach (MLModel model in models)
            {
                // Only OpenvinoNpu needs quantization, whatever the MLOptions flag. Each model
                // reports the description of the device it was built on and must survive a second
                // Dispose.
                Assert.Equal((quantized, device.Description), (model.NeedsQuantization, model.VideoDeviceDescription));
                model.Dispose();
                model.Dispose();
            }
        }

        [Fact]
        public void OpenvinoDevicesAreReadOnce()
        {
            OpenvinoDevice[] devices = MLModel.GetOpenvinoDevices();
            cnn.Openvino.Registry.Add(new cnn.OpenvinoDeviceInfo { Name = "GPU.0", Integrated = true });
            // The device list is read once and cached, so the same array comes back and a device
            // added later is not seen.
            Assert.Same(devices, MLModel.GetOpenvinoDevices());
            Assert.Equal(("CPU", true), (devices[0].Name, devices[0].Integrated));
        }

        [Fact]
        public void WithoutOpenvinoNothingIsCompatible()
        {
            cnn.Openvino.Available = false;
            // Without OpenVINO, listing devices throws VideoException, yet a VideoDevice is still
            // built, with cheap memory access and no compatible device.
            Assert.Throws<VideoException>(() => MLModel.GetOpenvinoDevices());
            using VideoDevice device = new VideoDevice(null);
            Assert.True(device.CheapMemoryAccess);
            Assert.Equal(default(AdapterOpenvinoCompatibility), device.OpenvinoCompatibility);
        }

        [Fact]
        public void CompatibilityCountsIntegratedDevicesOnCheapMemoryOnly()
        {
            cnn.Openvino.Registry.Clear();
            cnn.Openvino.Registry.Add(new cnn.OpenvinoDeviceInfo { Name = "GPU.0", Integrated = true });
            cnn.Openvino.Registry.Add(new cnn.OpenvinoDeviceInfo { Name = "NPU", Integrated = true });
            cnn.Openvino.Registry.Add(new cnn.OpenvinoDeviceInfo { Name = "CPU", Integrated = false });
            // Adds a discrete adapter at LUID 5 next to the default one. The integrated GPU and
            // NPU count only for the default device, which has cheap memory access. The CPU entry,
            // marked as not integrated, counts for neither device.
            StubAdapter.Registry.Add(new StubAdapter { Description = "NVIDIA GeForce RTX 4090", VendorId = 0x10DE, Luid = 5 });
            using VideoDevice integrated = new VideoDevice(null);
            using VideoDevice discrete = new VideoDevice(new AdapterLuid(5, 0));
            AdapterOpenvinoCompatibility found = integrated.OpenvinoCompatibility;
            Assert.Equal((false, true, true), (found.CpuSupported, found.GpuSupported, found.NpuSupported));
            Assert.Equal(default(AdapterOpenvinoCompatibility), discrete.OpenvinoCompatibility);
        }

        [Fact]
        public unsafe void ExecutorsHoldTheDeviceAndContextUntilDisposed()
        {
            using VideoDevice device = new VideoDevice(null);
            // Refs reads the stub's reference count. Each of the four executors adds one, and each
            // executor gives back only its own reference, however many times it is disposed.
            int references = ((ComObject*)device.Device)->Refs;
            MLExecutor[] executors = { new BgSegmentationExecutor(device), new FaceDetectionExecutor(device), new HandLandmarkExecutor(device), new PalmDetectionExecutor(device) };
            Assert.Equal(references + 4, ((ComObject*)device.Device)->Refs);
            foreach (MLExecutor executor in executors)
            {
                executor.Dispose();
                executor.Dispose();
            }
            Assert.Equal(references, ((ComObject*)device.Device)->Refs);
        }
    }
}
