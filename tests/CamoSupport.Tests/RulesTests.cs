/*
 * Checks small value rules on plain types, with no stub devices: box edges from a centre and a
 * size, resolution equality, the left-hand cut-off, and the default refused value of
 * AudioException.
 */
using CamoSupport;
using Xunit;

namespace CamoSupport.Tests
{
    public class RulesTests
    {
        [Fact]
        public void TrackedPositionEdgesAreCentrePlusOrMinusHalfTheSize()
        {
            TrackedPosition box = new TrackedPosition { CenterX = 100, CenterY = 50, Width = 40, Height = 20 };
            // Each edge is the centre minus or plus half the size: 100 ± 20 gives 80 and 120, and
            // 50 ± 10 gives 40 and 60.
            Assert.Equal((80f, 40f, 120f, 60f), (box.Left, box.Top, box.Right, box.Bottom));
        }

        [Fact]
        public void VideoResolutionEqualsComparesBothSidesAndNotNull()
        {
            VideoResolution hd = new VideoResolution(1280, 720);
            Assert.True(hd.Equals(new VideoResolution(1280, 720)));
            Assert.False(hd.Equals(new VideoResolution(1280, 721)));
            Assert.False(hd.Equals(new VideoResolution(1281, 720)));
            Assert.False(hd.Equals(null));
        }

        [Fact]
        public void HandIsLeftOnlyBelowHalfRightHandConfidence()
        {
            Assert.False(new HandLandmarkResult { RightHandConfidence = 0.5f }.LeftHanded);
            // Exactly 0.5 still counts as right-handed; LeftHanded is true only below 0.5.
            Assert.True(new HandLandmarkResult { RightHandConfidence = 0.49f }.LeftHanded);
        }

        [Fact]
        public void AudioExceptionCarriesTheRefusedValueOnlyWhenGiven()
        {
            // When no value is given, UnsupportedValue is -1.
            Assert.Equal(-1, new AudioException("plain").UnsupportedValue);
            Assert.Equal(96000, new AudioException("rate", null, 96000).UnsupportedValue);
        }
    }
}
