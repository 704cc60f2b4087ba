/*
 * Creates and tears down the native GPU resources used to show and process video. The VideoPreview
 * constructor makes a child window in the given parent and a second child inside it, both at the
 * given resolution, then a two-buffer flip-model swap chain on the inner window. Any failure
 * passes the windows made so far to DestroyPreviewWindow and throws VideoException.
 * DestroySwapchain and VideoEffectProcessor.Destroy release what these classes hold, nulling each
 * pointer so a repeated call skips it.
 */
using System;

namespace CamoSupport
{
    public partial class VideoPreview
    {
        /// <summary>
        /// A container window inside the parent, the preview window inside the container, and a
        /// swap chain of the given resolution that presents to the preview window.
        /// </summary>
        public unsafe VideoPreview(VideoDevice device, IntPtr parentWindow, VideoResolution resolution)
        {
            Device = device.Device;
            DeviceContext = device.DeviceContext;
            _SwapchainResolution = resolution;

            const uint childVisible = 0x50000000; // WS_CHILD | WS_VISIBLE
            // "Static" is a predefined Win32 control class, so no class registration is needed.
            // fixed pins the literal as an LPCWSTR that is valid only inside this block, so both
            // windows are created here.
            fixed (char* className = "Static")
            {
                ContainerHandle = NativeMethods.CreateWindowExW(0, className, null, childVisible, 0, 0, resolution.Width, resolution.Height, (HWND__*)parentWindow, null, null, null);
                // The preview window is only attempted once the container exists, so the single
                // check below covers a failure of either window.
                if (ContainerHandle != null)
                    PreviewHandle = NativeMethods.CreateWindowExW(0, className, null, childVisible, 0, 0, resolution.Width, resolution.Height, ContainerHandle, null, null, null);
            }
            if (PreviewHandle == null)
            {
                DestroyPreviewWindow();
                throw new VideoException("Could not create the preview window.");
            }

            IDXGIFactory2* factory;
            IDXGISwapChain1* swapChain = null;
            // Flip-model swap effects need at least two buffers and no multisampling, hence
            // BufferCount 2 and a sample count of 1; the buffer size matches the windows.
            DXGI_SWAP_CHAIN_DESC1 desc = new DXGI_SWAP_CHAIN_DESC1
            {
                Width = (uint)resolution.Width,
                Height = (uint)resolution.Height,
                Format = 87, // DXGI_FORMAT_B8G8R8A8_UNORM
                SampleDesc = new DXGI_SAMPLE_DESC { Count = 1 },
                BufferUsage = 0x20, // DXGI_USAGE_RENDER_TARGET_OUTPUT
                BufferCount = 2,
                SwapEffect = 4, // DXGI_SWAP_EFFECT_FLIP_DISCARD
            };
            // Flags 0 asks for a factory without the debug layer; the interface ID is the GUID
            // attached to the IDXGIFactory2 type.
            int hr = NativeMethods.CreateDXGIFactory2(0, typeof(IDXGIFactory2).GUID, (void**)&factory);
            if (hr >= 0)
            {
                // There is no full-screen description and no output restriction, so the swap chain
                // presents into PreviewHandle in windowed mode.
                hr = factory->CreateSwapChainForHwnd(Device, PreviewHandle, &desc, null, null, &swapChain);
                // The factory is needed only for this call, so it is released whether or not the
                // swap chain was created.
                factory->Release();
            }
            // hr is negative here if either the factory or the swap chain could not be created.
            if (hr < 0)
            {
                DestroyPreviewWindow();
                throw new VideoException("Could not create the preview swap chain.");
            }
            SwapChain = swapChain;
        }

        private unsafe void DestroySwapchain()
        {
            // The release happens under WindowLock, and the null check plus the reset make a
            // second call do nothing.
            lock (WindowLock)
            {
                if (SwapChain != null)
                {
                    SwapChain->Release();
                    SwapChain = null;
                }
            }
        }
    }

    public partial class VideoEffectProcessor
    {
        /// <summary>Releases every Direct2D object and lookup table held, and drops the frames in use.</summary>
        private unsafe void Destroy()
        {
            // Effects go first, then the lookup tables and bitmaps, and only after all of them the
            // device context and the device they were created from.
            Release(ref BrightnessEffect);
            Release(ref ExposureEffect);
            Release(ref WhiteBalanceEffect);
            Release(ref HueEffect);
            Release(ref SaturationEffect);
            Release(ref ContrastEffect);
            Release(ref GammaEffect);
            Release(ref SharpnessEffect);
            Release(ref BgMaskPreprocessEffect);
            Release(ref SpotlightFgEffect);
            Release(ref SpotlightBgEffect);
            Release(ref BgEffectMaskApplyEffect);
            Release(ref BgBlurEffect);
            Release(ref BgBlurRemoveAlphaEffect);
            Release(ref BgBlurReapplyAlphaEffect);
            Release(ref BgEffectCompositeEffect);
            Release(ref BgColorSourceEffect);
            Release(ref BgMaskAdjustEffect);
            Release(ref BgImageMaskApplyEffect);
            Release(ref BgImageCompositeEffect);
            Release(ref ChromaLUTEffect);
            Release(ref MainLUTEffect);
            Release(ref VibranceLUTEffect);
            Release(ref VibranceUpLUT);
            Release(ref VibranceDownLUT);
            Release(ref InputBitmap);
            Release(ref MaskBitmap);
            Release(ref BackgroundBitmap);
            Release(ref OverlayBitmap);
            Release(ref TrackedOverlayBitmap);
            // The chain's ends point at effects released above.
            FirstEffect = null;
            LastEffect = null;
            FirstLutEffect = null;
            if (DeviceContext != null) { DeviceContext->Release(); DeviceContext = null; }
            if (Device != null) { Device->Release(); Device = null; }
            // The Current frame pointers are only cleared here, not released.
            CurrentSource = null;
            CurrentMask = null;
            CurrentDest = null;
            CurrentBackground = null;
            CurrentOverlay = null;
            CurrentTrackedOverlay = null;
        }

        /// <summary>
        /// Each overload releases one reference and nulls the caller's field through ref, so
        /// calling Destroy twice does not release anything twice.
        /// </summary>
        private static unsafe void Release(ref ID2D1Effect* effect) { if (effect != null) { effect->Release(); effect = null; } }

        private static unsafe void Release(ref LutEffect* effect) { if (effect != null) { effect->Release(); effect = null; } }

        private static unsafe void Release(ref ID2D1LookupTable3D* table) { if (table != null) { table->Release(); table = null; } }

        private static unsafe void Release(ref ID2D1Bitmap1* bitmap) { if (bitmap != null) { bitmap->Release(); bitmap = null; } }
    }
}
