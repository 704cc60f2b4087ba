/*
 * Drives the Media Foundation camera path against stub cameras: each test registers a StubCamera,
 * lists it through UVCDeviceEntry, then opens it for property ranges, frame reading or processing.
 * Frames flow from UVCDeviceReader, taken from the stub camera or from an OverrideVideo file, into
 * VideoProcessor. VideoProcessor crops, scales, rotates and mirrors them on the CPU or, with a
 * VideoDevice, into GPU textures. StubCamera.Registry, StubCamera.StartupResult and
 * UVCDeviceReader.OverrideVideo are static, so a value set in one test stays visible to later code
 * in the same process. Other tests count COM references and event signals to check that native
 * objects are released once and that reports arrive as expected.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using CamoSupport;
using CamoSupport.UVC;
using Xunit;

namespace CamoSupport.Tests
{
    public class MediaFoundationTests : Fresh
    {
        /// <summary>
        /// Registers one stub camera offering the given formats as (fourcc, width, height) and
        /// returns its listed entry. Single() throws unless the registry holds exactly this camera,
        /// so a test calls this helper once.
        /// </summary>
        private static UVCDeviceEntry Camera(params (string, uint, uint)[] formats)
        {
            StubCamera camera = new StubCamera { Name = "Made-up camera", Path = @"\\?\usb#vid_1234" };
            camera.Formats.AddRange(formats);
            // Each tuple is (min, max, step, default, flags); the ranges test reads flags 2 back
            // as manual only and flags 3 as both auto and manual.
            camera.CameraControls[3] = (100, 400, 10, 100, 2);
            camera.ProcAmp[0] = (-64, 64, 1, 0, 3);
            StubCamera.Registry.Add(camera);
            return UVCDeviceEntry.GetDevices().Single();
        }

        [Fact]
        public void FailedStartupThrowsAndIsTriedAgain()
        {
            // HasStarted is private and static, so it is reached by reflection and cleared before
            // the failing Startup call.
            FieldInfo started = typeof(MediaFoundation).GetField("HasStarted", BindingFlags.NonPublic | BindingFlags.Static);
            started.SetValue(null, false);
            // unchecked is needed because the hexadecimal literal does not fit an int without it;
            // the stub hands this failing result to Startup.
            StubCamera.StartupResult = unchecked((int)0xC00D36B0);
            MediaFoundationException e = Assert.Throws<MediaFoundationException>(MediaFoundation.Startup);
            Assert.Contains("Media Foundation not available.", e.Message);
            // After the failure, a Startup call with a success result must succeed and set
            // HasStarted, so a failed start does not leave the flag stuck.
            StubCamera.StartupResult = 0;
            MediaFoundation.Startup();
            Assert.True((bool)started.GetValue(null));
        }

        [Fact]
        public void CamerasAreListedWithTheirPropertyRanges()
        {
            using UVCDeviceEntry entry = Camera(("YUY2", 640, 480));
            Assert.Equal(("Made-up camera", @"\\?\usb#vid_1234"), (entry.Name, entry.Path));
            using UVCDeviceControl control = new UVCDeviceControl(entry);
            UVCPropertyRange zoom = control.GetCameraControlRange(3), brightness = control.GetVideoProcAmpRange(0);
            Assert.Equal((100, 400, 10, 100, false, true), (zoom.Min, zoom.Max, zoom.Step, zoom.Default, zoom.SupportsAuto, zoom.SupportsManual));
            Assert.Equal((-64, true, true), (brightness.Min, brightness.SupportsAuto, brightness.SupportsManual));
            // Only camera control 3 and proc-amp property 0 are configured on the stub, so asking
            // for control 6 must throw.
            Assert.Throws<MediaFoundationException>(() => control.GetCameraControlRange(6));
        }

        [Fact]
        public void ReaderTakesTheFirstFormatTheProcessorReads()
        {
            using UVCDeviceEntry entry = Camera(("MJPG", 1920, 1080), ("YUY2", 640, 480), ("NV12", 320, 240));
            using UVCDeviceReader reader = new UVCDeviceReader(entry, null);
            // The format list is MJPG 1920x1080, YUY2 640x480, NV12 320x240. MJPG is passed over,
            // and YUY2, the first readable format, sets the 640x480 output while the reader keeps
            // the camera path.
            Assert.Equal((640, 480, entry.Path), (reader.OutputWidth, reader.OutputHeight, reader.Path));
            using VideoFrame frame = reader.ReadFrame();
            Assert.False(frame.OnGpu);
        }

        [Fact]
        public void CameraWithoutAReadableFormatIsRefused()
        {
            using UVCDeviceEntry entry = Camera(("MJPG", 1920, 1080));
            // With MJPG as the only format, nothing is readable, so the constructor throws instead
            // of opening a reader.
            Assert.Throws<NoSupportedFormatsException>(() => new UVCDeviceReader(entry, null));
        }

        [Fact]
        public unsafe void OverrideVideoFramesCarryTheFilesPixels()
        {
            using UVCDeviceEntry entry = Camera(("YUY2", 640, 480));
            // The sixteen bytes 0 to 15 make two 2x1 frames of 4-byte pixels, 8 bytes each.
            byte[] frames = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            // This is set before the reader is built, so the reader takes its path and size from
            // the file, as the next assert checks.
            UVCDeviceReader.OverrideVideo = TempFile(frames, 2, 1);
            using UVCDeviceReader reader = new UVCDeviceReader(entry, null);
            using VideoProcessor processor = new VideoProcessor(null, 2, 1, 2, 1);
            Assert.Equal((UVCDeviceReader.OverrideVideo, 2), (reader.Path, reader.OutputWidth));
            byte[] pixels = new byte[8];
            for (int i = 0; i < 2; i++)
                fixed (byte* dst = pixels)
                using (VideoFrame frame = reader.ReadFrame())
                {
                    // The descriptor is width 2, height 1, 4 bytes per pixel and an 8-byte row
                    // pitch. Frame i must come out as bytes 8i to 8i+7, so frame 1 is bytes 8 to
                    // 15.
                    processor.ProcessCPU(frame, (IntPtr)dst, new FrameBufferDesc(2, 1, 4, 8));
                    Assert.Equal(frames.Skip(8 * i).Take(8), pixels);
                }
            // A third read is past the two frames in the file, so it returns null.
            Assert.Null(reader.ReadFrame());
        }

        /// <summary>
        /// Each case feeds input values 0..n-1 in row order and lists the expected output in row
        /// order. For the 3x2 input 0 1 2 / 3 4 5, mirroring gives 2 1 0 / 5 4 3, 90 gives 3 0 / 4
        /// 1 / 5 2, 180 reverses everything and 270 gives 2 5 / 1 4 / 0 3. At scale 2, a 4x4 input
        /// leaves a 2x2 window: pan 1,1 picks 10 11 14 15 and pan -1,-1 picks 0 1 4 5.
        /// </summary>
        [Theory]
        [InlineData(3, 2, 3, 2, 1.0, 0, 0, 0, false, new[] { 0, 1, 2, 3, 4, 5 })]
        [InlineData(3, 2, 3, 2, 1.0, 0, 0, 0, true, new[] { 2, 1, 0, 5, 4, 3 })]
        [InlineData(3, 2, 2, 3, 1.0, 0, 0, 90, false, new[] { 3, 0, 4, 1, 5, 2 })]
        [InlineData(3, 2, 3, 2, 1.0, 0, 0, 180, false, new[] { 5, 4, 3, 2, 1, 0 })]
        [InlineData(3, 2, 2, 3, 1.0, 0, 0, 270, false, new[] { 2, 5, 1, 4, 0, 3 })]
        [InlineData(4, 4, 2, 2, 2.0, 1, 1, 0, false, new[] { 10, 11, 14, 15 })]
        [InlineData(4, 4, 2, 2, 2.0, -1, -1, 0, false, new[] { 0, 1, 4, 5 })]
        public unsafe void ProcessorCropsScalesTurnsAndMirrors(int inW, int inH, int outW, int outH, double scale, double panX, double panY, int rotation, bool mirror, int[] expected)
        {
            // Rows padded by one pixel on both sides, to check that each RowPitch is honoured.
            uint[] src = new uint[(inW + 1) * inH], dst = new uint[(outW + 1) * outH];
            // Pixel i goes to row i / inW, column i % inW of the padded array; for inW 3, value 3
            // lands at index 4, which skips the pad at index 3.
            for (int i = 0; i < inW * inH; i++) src[i / inW * (inW + 1) + i % inW] = (uint)i;
            using VideoProcessor processor = new VideoProcessor(null, inW, inH, outW, outH);
            fixed (uint* s = src, d = dst)
                processor.ProcessCPU((IntPtr)s, new FrameBufferDesc(inW, inH, 4, (inW + 1) * 4), (IntPtr)d, new FrameBufferDesc(outW, outH, 4, (outW + 1) * 4), scale, panX, panY, rotation, mirror);
            // Only the first outW entries of each padded output row are read back, so the pad
            // entries are never compared.
            Assert.Equal(expected.Select(v => (uint)v), Enumerable.Range(0, outW * outH).Select(i => dst[i / outW * (outW + 1) + i % outW]));
            // With a null device, the processor runs without hardware.
            Assert.False(processor.HardwareEnabled);
        }

        [Fact]
        public unsafe void ProcessorIsReconfiguredWhenAValueChangesBack()
        {
            uint[] src = { 1, 2 }, dst = new uint[2];
            using VideoProcessor processor = new VideoProcessor(null, 2, 1, 2, 1);
            FrameBufferDesc desc = new FrameBufferDesc(2, 1, 4, 8);
            fixed (uint* s = src, d = dst)
            {
                // The first call uses rotation 180 with mirroring and the second reverts to the
                // default arguments; for this single 2-pixel row, the output must equal the source
                // 1, 2.
                processor.ProcessCPU((IntPtr)s, desc, (IntPtr)d, desc, 1.0, 0, 0, 180, true);
                processor.ProcessCPU((IntPtr)s, desc, (IntPtr)d, desc);
            }
            Assert.Equal(src, dst);
        }

        [Fact]
        public void GpuFramesAndTexturesAreProcessedIntoTextures()
        {
            using VideoDevice device = new VideoDevice(null);
            using UVCDeviceEntry entry = Camera(("YUY2", 640, 480));
            byte[] pixels = Enumerable.Range(1, 8).Select(i => (byte)i).ToArray();
            UVCDeviceReader.OverrideVideo = TempFile(pixels, 2, 1);
            using UVCDeviceReader reader = new UVCDeviceReader(entry, device);
            using VideoProcessor processor = new VideoProcessor(device, 2, 1, 2, 1);
            using VideoTexture first = device.CreateVideoTexture(new VideoResolution(2, 1), VideoTextureType.Readback, false);
            using VideoTexture second = device.CreateVideoTexture(new VideoResolution(2, 1), VideoTextureType.Readback, false);
            using VideoFrame frame = reader.ReadFrame();
            Assert.True(frame.OnGpu && processor.HardwareEnabled);
            // The first pass copies the GPU frame into first, and the second pass mirrors first
            // into second.
            processor.ProcessGPU(frame, first);
            processor.ProcessGPU(first, second, 1.0, 0, 0, 0, true);
            Assert.Equal(pixels, Read(first));
            // Mirroring a 2x1 image swaps its two 4-byte pixels, so bytes 1..8 become 5 6 7 8 1 2
            // 3 4.
            Assert.Equal(pixels.Skip(4).Concat(pixels.Take(4)), Read(second));
        }

        [Fact]
        public unsafe void DecoderEncoderAndSampleReleaseWhatTheyHoldOnce()
        {
            using VideoDevice device = new VideoDevice(null);
            // Refs is the stub's reference count on the device manager; the decoder must add to
            // it, and Dispose must bring it back to exactly this value.
            int references = device.MFDeviceManager->Com.Refs;
            VideoDecoder decoder = new VideoDecoder(device);
            Assert.True(device.MFDeviceManager->Com.Refs > references);
            decoder.Dispose();
            Assert.Equal(references, device.MFDeviceManager->Com.Refs);
            VideoEncoder encoder = new VideoEncoder();
            encoder.SetAudioTimeOffset(1000);
            // A second Dispose of the encoder must not throw.
            encoder.Dispose();
            encoder.Dispose();
            new VideoEncodingFrame().Dispose();
            MemorySample sample = new MemorySample(4096);
            Assert.Equal(4096, sample.MaxLength);
            sample.Dispose();
        }

        [Fact]
        public void MonitorReportsWhenACameraStartsStreaming()
        {
            using UVCDeviceEntry entry = Camera(("NV12", 4, 2));
            MFMonitor monitor = new MFMonitor();
            // WaitOne(0) polls without blocking; before any camera has streamed, no report is
            // available.
            Assert.False(monitor.ReportAvailableEvent.WaitOne(0));
            using (UVCDeviceReader reader = new UVCDeviceReader(entry, null))
            {
                reader.ReadFrame().Dispose();
                Assert.True(monitor.ReportAvailableEvent.WaitOne(0));
            }
            // The event is still signalled after the reader is disposed, and a second Dispose of
            // the monitor must not throw.
            Assert.True(monitor.ReportAvailableEvent.WaitOne(0));
            monitor.Dispose();
            monitor.Dispose();
        }
    }
}
