/*
 * Exercises VideoDevice and the objects it creates against stub adapters, textures and windows. A
 * device is opened by adapter LUID, or by null for the WARP adapter, and exposes flags taken from
 * the matching StubAdapter. An unknown LUID or a missing adapter throws
 * HardwareNotSupportedException. Textures, overlays, previews and effect processors are then
 * checked for row-pitch handling, window placement, and releasing each COM reference they hold
 * once, including when they are only finalized.
 */
using System;
using System.Reflection;
using CamoSupport;
using Xunit;

namespace CamoSupport.Tests
{
    public class VideoDeviceTests : Fresh
    {
        [Fact]
        public void NullLuidOpensTheWarpAdapter()
        {
            VideoDevice device = new VideoDevice(null);
            // WARP is the adapter that a null LUID selects, so the device carries no LUID.
            Assert.True(device.IsWARP);
            Assert.Null(device.Luid);
            Assert.Equal("Microsoft Basic Render Driver", device.Description);
            Assert.True(device.DMLSupported);
            Assert.True(device.SupportsYUY2Output);
            Assert.NotEqual(IntPtr.Zero, device.DeviceHandle);
            Assert.NotEqual(IntPtr.Zero, device.DeviceContextHandle);
            device.Dispose();
            // The second Dispose must not throw, and the handle reads zero afterwards.
            device.Dispose();
            Assert.Equal(IntPtr.Zero, device.DeviceHandle);
        }

        [Fact]
        public void AdapterPropertiesFollowTheRegisteredAdapter()
        {
            // The LUID 0x300000007 has high part 3 and low part 7, which matches AdapterLuid(7, 3)
            // below.
            StubAdapter.Registry.Add(new StubAdapter { Description = "NVIDIA GeForce RTX 3060", VendorId = 0x10DE, Luid = 0x300000007 });
            StubAdapter.Registry.Add(new StubAdapter { Description = "Qualcomm(R) Adreno(TM) X1-85 GPU", VendorId = 0x4D4F4351, Luid = 8 });
            StubAdapter.Registry.Add(new StubAdapter { Description = "Intel(R) UHD Graphics", VendorId = 0x8086, Luid = 9, Integrated = true });
            using VideoDevice nvidia = new VideoDevice(new AdapterLuid(7, 3));
            using VideoDevice qualcomm = new VideoDevice(new AdapterLuid(8, 0));
            using VideoDevice intel = new VideoDevice(new AdapterLuid(9, 0));

            Assert.Equal((7u, 3), (nvidia.Luid.Value.LowPart, nvidia.Luid.Value.HighPart));
            Assert.False(nvidia.IsWARP);
            // The first stub alone is MaxineCompatible and the second alone IsQualcomm. The third,
            // marked Integrated, is IsIntel and CheapMemoryAccess, while the first is neither.
            Assert.Equal((true, false, false, false), (nvidia.MaxineCompatible, nvidia.IsQualcomm, nvidia.IsIntel, nvidia.CheapMemoryAccess));
            Assert.Equal((false, true, false), (qualcomm.MaxineCompatible, qualcomm.IsQualcomm, qualcomm.IsIntel));
            Assert.Equal((false, false, true, true), (intel.MaxineCompatible, intel.IsQualcomm, intel.IsIntel, intel.CheapMemoryAccess));
            Assert.Equal("Intel(R) UHD Graphics", intel.Description);
        }

        [Fact]
        public void UnknownLuidIsNotSupported()
        {
            Assert.Throws<HardwareNotSupportedException>(() => new VideoDevice(new AdapterLuid(42, 0)));
        }

        [Fact]
        public void NoWarpAdapterIsNotSupported()
        {
            // With the stub registry empty, there is no adapter for a null LUID to open.
            StubAdapter.Registry.Clear();
            Assert.Throws<HardwareNotSupportedException>(() => new VideoDevice(null));
        }

        /// <summary>
        /// A 4x3 texture has a 16-byte pitch as 4 pixels of 4 bytes, or an 8-byte pitch as YUY2 at
        /// 2 bytes per pixel.
        /// </summary>
        [Theory]
        [InlineData(false, 16)]
        [InlineData(true, 8)]
        public unsafe void TexturesAreReadBackWithTheirRowPitch(bool yuy2, int pitch)
        {
            using VideoDevice device = new VideoDevice(null);
            using VideoTexture texture = device.CreateVideoTexture(new VideoResolution(4, 3), VideoTextureType.Readback, yuy2);
            StubTexture memory = texture.Texture->Com.Get<StubTexture>();
            // Byte pitch+1 is the second byte of row 1; Download must pass the same pitch for the
            // callback to find 77 there.
            memory.Data[pitch + 1] = 77;
            int stride = 0;
            byte value = 0;
            texture.Download((data, rowPitch) => { stride = rowPitch; value = ((byte*)data)[rowPitch + 1]; });
            Assert.Equal((pitch, (byte)77), (stride, value));
            Assert.Equal(VideoTextureType.Readback, texture.Type);
        }

        [Fact]
        public unsafe void OverlayHoldsTheBufferRowsAtItsPitch()
        {
            using VideoDevice device = new VideoDevice(null);
            byte[] rows = new byte[2 * 12];
            rows[12] = 5; // second row, first byte; the rest of each 12-byte row beyond 8 bytes is padding
            fixed (byte* data = rows)
            {
                using VideoOverlay overlay = device.CreateVideoOverlay((IntPtr)data, 2, 2, 12);
                StubTexture memory = overlay.Texture->Com.Get<StubTexture>();
                // The overlay stores rows at its own 8-byte pitch, so source byte 12 lands at
                // texture byte 8 and the source padding is dropped.
                Assert.Equal((8u, (byte)5), (memory.Pitch, memory.Data[8]));
            }
        }

        [Fact]
        public void TexturesAndProcessorsSurviveBeingOnlyFinalized()
        {
            VideoDevice device = new VideoDevice(null);
            // The objects are created in a separate method so that nothing here refers to them;
            // the collection then finalizes them without Dispose, before the device is disposed.
            MakeAndDrop(device);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            device.Dispose();
        }

        private static void MakeAndDrop(VideoDevice device)
        {
            device.CreateVideoTexture(new VideoResolution(8, 8), VideoTextureType.Readback, false);
            device.CreateVideoTransitionProcessor();
        }

        [Fact]
        public unsafe void PreviewWindowMovesAndIsDestroyed()
        {
            using VideoDevice device = new VideoDevice(null);
            // This stub parent window, 640x360, holds the preview.
            HWND__* parent = NativeMethods.CreateWindowExW(0, null, null, 0, 0, 0, 640, 360, null, null, null, null);
            VideoPreview preview = new VideoPreview(device, (IntPtr)parent, new VideoResolution(320, 180));
            HWND__* container = (HWND__*)preview.WindowHandle;
            HWND__* window = Field<HWND__>(preview, "PreviewHandle");
            // The preview creates a container under the parent and its own window under that
            // container.
            Assert.True(container->Parent == parent && window->Parent == container);
            Assert.Equal(320, preview.SwapchainResolution.Width);

            preview.MovePreview(10, 20, 160, 90);
            Assert.Equal((10, 20, 160, 90), (window->X, window->Y, window->Width, window->Height));

            IDXGISwapChain1* swapChain = Field<IDXGISwapChain1>(preview, "SwapChain");
            // This extra reference belongs to the test, so Release returning 0 after two Disposes
            // shows that the preview gave up its own reference once.
            swapChain->AddRef();
            preview.Dispose();
            preview.Dispose();
            Assert.Equal(0u, swapChain->Release());
            Assert.Equal(IntPtr.Zero, preview.WindowHandle);
        }

        [Fact]
        public unsafe void EffectProcessorReleasesWhatItHoldsOnce()
        {
            using VideoDevice device = new VideoDevice(null);
            VideoEffectProcessor processor = new VideoEffectProcessor();
            ID2D1Effect* effect = ComObject.New<ID2D1Effect>(new object());
            LutEffect* lut = ComObject.New<LutEffect>(new object());
            // These AddRef calls are the test's own references, so Release returning 0 below shows
            // that Dispose released the processor's reference once.
            effect->AddRef();
            lut->AddRef();
            FieldInfo source = typeof(VideoEffectProcessor).GetField("CurrentSource", BindingFlags.NonPublic | BindingFlags.Instance);
            // Pointer.Box is needed to store an unmanaged pointer in a field through reflection.
            typeof(VideoEffectProcessor).GetField("BgBlurEffect", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(processor, Pointer.Box(effect, typeof(ID2D1Effect*)));
            typeof(VideoEffectProcessor).GetField("MainLUTEffect", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(processor, Pointer.Box(lut, typeof(LutEffect*)));
            source.SetValue(processor, device.CreateVideoTexture(new VideoResolution(2, 2), VideoTextureType.Default, false));

            processor.Dispose();
            processor.Dispose();
            Assert.Equal(0u, effect->Release());
            Assert.Equal(0u, lut->Release());
            // Dispose also clears the current source texture.
            Assert.Null(source.GetValue(processor));
        }
    }
}
