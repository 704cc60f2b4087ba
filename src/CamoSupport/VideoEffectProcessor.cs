/*
 * Holds native Direct2D state for a video effect pipeline. This includes a device, a device
 * context, the color adjustment, background, spotlight and LUT effects, 3D lookup tables, and
 * bitmaps for the input, mask, background and overlays. The managed VideoTexture and VideoOverlay
 * references sit next to these native pointers. Disposal hands all teardown to Destroy.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace CamoSupport
{
	public partial class VideoEffectProcessor : IDisposable
	{
		private unsafe ID2D1Device2 *Device;

		private unsafe ID2D1DeviceContext2 *DeviceContext;

		private unsafe ID2D1Effect *BrightnessEffect;

		private unsafe ID2D1Effect *ExposureEffect;

		private unsafe ID2D1Effect *WhiteBalanceEffect;

		private unsafe ID2D1Effect *HueEffect;

		private unsafe ID2D1Effect *SaturationEffect;

		private unsafe ID2D1Effect *ContrastEffect;

		private unsafe ID2D1Effect *GammaEffect;

		private unsafe ID2D1Effect *SharpnessEffect;

		private unsafe ID2D1Effect *BgMaskPreprocessEffect;

		private unsafe ID2D1Effect *SpotlightFgEffect;

		private unsafe ID2D1Effect *SpotlightBgEffect;

		private unsafe ID2D1Effect *BgEffectMaskApplyEffect;

		private unsafe ID2D1Effect *BgBlurEffect;

		private unsafe ID2D1Effect *BgBlurRemoveAlphaEffect;

		private unsafe ID2D1Effect *BgBlurReapplyAlphaEffect;

		private unsafe ID2D1Effect *BgEffectCompositeEffect;

		private unsafe ID2D1Effect *BgColorSourceEffect;

		private unsafe ID2D1Effect *BgMaskAdjustEffect;

		private unsafe ID2D1Effect *BgImageMaskApplyEffect;

		private unsafe ID2D1Effect *BgImageCompositeEffect;

		private unsafe ID2D1Effect *ChromaLUTEffect;

		/// <summary>
		/// These two are typed as LutEffect rather than ID2D1Effect, so they are held apart from
		/// the other effect pointers.
		/// </summary>
		private unsafe LutEffect *MainLUTEffect;

		private unsafe LutEffect *VibranceLUTEffect;

		/// <summary>
		/// Two separate 3D lookup tables are kept for vibrance, one named up and one named down.
		/// </summary>
		private unsafe ID2D1LookupTable3D *VibranceUpLUT;

		private unsafe ID2D1LookupTable3D *VibranceDownLUT;

		private unsafe ID2D1Bitmap1 *InputBitmap;

		private unsafe ID2D1Bitmap1 *MaskBitmap;

		private unsafe ID2D1Bitmap1 *BackgroundBitmap;

		private unsafe ID2D1Bitmap1 *OverlayBitmap;

		private unsafe ID2D1Bitmap1 *TrackedOverlayBitmap;

		/// <summary>
		/// FirstEffect, LastEffect and FirstLutEffect reuse the effect pointer types and are paired
		/// with the FirstEffectIsLut flag below.
		/// </summary>
		private unsafe ID2D1Effect *FirstEffect;

		private unsafe ID2D1Effect *LastEffect;

		private unsafe LutEffect *FirstLutEffect;

		private VideoTexture CurrentSource;

		private VideoTexture CurrentMask;

		private VideoTexture CurrentDest;

		private VideoOverlay CurrentBackground;

		private VideoOverlay CurrentOverlay;

		private VideoOverlay CurrentTrackedOverlay;

		private bool FirstEffectIsLut;

		private bool UseChromaLUTInsteadOfMask;

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			// Destroy runs on every path because the disposing flag is ignored.
			Destroy();
		}
	}
}
