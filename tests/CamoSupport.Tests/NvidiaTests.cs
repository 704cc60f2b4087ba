/*
 * Runs the Nvidia effect classes on the GPU path against stubs. A frame read from an OverrideVideo
 * file is processed into a texture, handed to NvidiaEffectManager together with output and mask
 * textures, and then read back. The manager tracks whether its effects need initializing for the
 * current textures, frame size and enabled effects; ValidateEffectsForInputFrame must run before
 * ProcessEffects picks up such a change. Other tests drive NvidiaVideoEffects and NvidiaAR
 * directly to check readiness after a quality change, error reporting with a source line, and the
 * head box found in an image.
 */
using System;
using System.Linq;
using CamoSupport;
using CamoSupport.UVC;
using Xunit;

namespace CamoSupport.Tests
{
    public class NvidiaTests : Fresh
    {
        [Fact]
        public unsafe void ManagerCarriesTheFrameThroughAndWritesTheMaskOnlyWhenEnabled()
        {
            // This is an 8x6 BGRA frame with 4 bytes per pixel, so offset +2 in each pixel is its
            // red byte.
            byte[] frame = new byte[8 * 6 * 4];
            for (int y = 1; y < 4; y++)
                for (int x = 2; x < 6; x++)
                    frame[(y * 8 + x) * 4 + 2] = 200; // a red box, 4 x 3 at (2, 1), on black
            StubCamera.Registry.Add(new StubCamera { Name = "camera", Path = "camera" });
            UVCDeviceReader.OverrideVideo = TempFile(frame, 8, 6);
            VideoResolution size = new VideoResolution(8, 6);
            using VideoDevice device = new VideoDevice(null);
            using UVCDeviceReader reader = new UVCDeviceReader(UVCDeviceEntry.GetDevices()[0], device);
            using VideoProcessor processor = new VideoProcessor(device, 8, 6, 8, 6);
            using VideoTexture input = device.CreateVideoTexture(size, VideoTextureType.Default, false);
            using VideoTexture output = device.CreateVideoTexture(size, VideoTextureType.Readback, false);
            using VideoTexture mask = device.CreateVideoTexture(size, VideoTextureType.Readback, false);
            using (VideoFrame read = reader.ReadFrame())
                processor.ProcessGPU(read, input);
            // No effect is enabled yet, so the first pass only carries the frame through and
            // leaves the mask empty.
            NvidiaEffectManager manager = new NvidiaEffectManager();
            Assert.False(manager.AnyEffectsActive());

            manager.SetFrameTextures(input, output, mask);
            manager.ValidateEffectsForInputFrame(8, 6);
            manager.ProcessEffects();
            Assert.Equal(frame, Read(output));
            Assert.All(Read(mask), b => Assert.Equal(0, b));
            NvidiaAR ar = manager.AREffects;
            // The box covers columns 2..5 and rows 1..3, so its centre is (2+6)/2 = 4 by (1+4)/2 =
            // 2.5 and its size is 4x3.
            Assert.Equal((4f, 2.5f, 4f, 3f), (ar.HeadXCenter, ar.HeadYCenter, ar.HeadWidth, ar.HeadHeight));

            manager.VideoEffects.MaskEffect->Enabled = true;
            // Enabling an effect makes initialization required again even at the same size; after
            // validation, the mask comes back fully set.
            Assert.True(manager.EffectInitializationRequired(8, 6));
            manager.ValidateEffectsForInputFrame(8, 6);
            manager.ProcessEffects();
            Assert.All(Read(mask), b => Assert.Equal(255, b));
            Assert.True(manager.AnyEffectsActive());

            // Dispose can be repeated, ProcessEffects after it must not throw, and initialization
            // is then reported as not required even for a new size.
            manager.Dispose();
            manager.Dispose();
            manager.ProcessEffects();
            Assert.False(manager.EffectInitializationRequired(16, 12));
        }

        [Fact]
        public unsafe void InitializationIsRequiredOnNewSizesAndEffectsNotLoaded()
        {
            using VideoDevice device = new VideoDevice(null);
            using VideoTexture texture = device.CreateVideoTexture(new VideoResolution(4, 4), VideoTextureType.Default, false);
            using NvidiaEffectManager manager = new NvidiaEffectManager();
            // Without frame textures nothing needs initializing. Once textures are set,
            // initialization is required until validated at that size, and a different width makes
            // it required again.
            Assert.False(manager.EffectInitializationRequired(4, 4));
            manager.SetFrameTextures(texture, texture, null);
            Assert.True(manager.EffectInitializationRequired(4, 4));
            manager.ValidateEffectsForInputFrame(4, 4);
            Assert.False(manager.EffectInitializationRequired(4, 4));
            Assert.True(manager.EffectInitializationRequired(8, 4));
            // Enabling another effect also makes initialization required, and the next validation
            // clears that.
            manager.VideoEffects.ArtifactReductionEffect->Enabled = true;
            Assert.True(manager.EffectInitializationRequired(4, 4));
            manager.ValidateEffectsForInputFrame(4, 4);
            Assert.False(manager.EffectInitializationRequired(4, 4));
            manager.ProcessEffects();
        }

        [Fact]
        public unsafe void SegmentationQualityChangeReloadsTheMask()
        {
            using NvidiaVideoEffects effects = new NvidiaVideoEffects();
            effects.MaskEffect->Enabled = true;
            // An effect that is enabled but never initialized does not count as
            // active-but-not-ready here; only the quality change after initialization does, until
            // the effects are initialized again.
            Assert.False(effects.AnyEffectActiveButNotReady());
            effects.InitializeEffects(8, 6);
            Assert.False(effects.AnyEffectActiveButNotReady());
            effects.SetSegmentationQuality(false);
            Assert.True(effects.AnyEffectActiveButNotReady());
            effects.InitializeEffects(8, 6);
            Assert.False(effects.AnyEffectActiveButNotReady());
        }

        [Fact]
        public unsafe void SdkErrorReachesTheHandlerWithItsLine()
        {
            using NvidiaVideoEffects effects = new NvidiaVideoEffects();
            (string Message, int Line) error = default;
            effects.ErrorDetectedEvent += (message, line) => error = (message, line);
            effects.ArtifactReductionEffect->Enabled = true;
            // A 0x0 size fails in the SDK. The handler receives the error name and a positive
            // source line, and the effect stays not ready.
            effects.InitializeEffects(0, 0);
            Assert.Equal("NVCV_ERR_PARAMETER", error.Message);
            Assert.True(error.Line > 0);
            Assert.True(effects.AnyEffectActiveButNotReady());
        }

        [Fact]
        public unsafe void FaceBoxIsTheDifferingPixelsOrNothing()
        {
            using NvidiaAR ar = new NvidiaAR();
            NvCVImage image = default;
            NativeMethods.NvCVImage_Realloc(&image, 4, 4, NativeMethods.NVCV_BGRA, NativeMethods.NVCV_U8, 0, 0, 1);
            ar.InitializeEffects(4, 4);
            ar.ProcessFrame(&image);
            // With the 4x4 image left as allocated, no box is found, so the result is (-1, -1, 0,
            // 0).
            Assert.Equal((-1f, -1f, 0f, 0f), (ar.HeadXCenter, ar.HeadYCenter, ar.HeadWidth, ar.HeadHeight));
            ((byte*)image.Pixels)[(2 * 4 + 1) * 4] = 9;
            // After one byte of pixel (1, 2) changes, at offset (2*4+1)*4, the box is that single
            // pixel: 1x1, centred at (1.5, 2.5).
            ar.ProcessFrame(&image);
            Assert.Equal((1.5f, 2.5f, 1f, 1f), (ar.HeadXCenter, ar.HeadYCenter, ar.HeadWidth, ar.HeadHeight));
            // The image buffer allocated by NvCVImage_Realloc is freed through NvCVImage_Dealloc.
            Module1.NvCVImage_Dealloc(&image);
            ar.Dispose();
        }
    }
}
