using System;
using System.Linq;
using System.Runtime.InteropServices;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace ImageUtility.Tests
{
    public class AutoExposureTests
    {
        private const int Width = 20;
        private const int Height = 10;

        [Theory]
        [InlineData(true, 65535)]
        [InlineData(false, 1234)]
        public void Apply_StretchesActivePixelsAndHandlesMask(bool fillInactiveArea, int expectedInactive)
        {
            var pixels = Enumerable.Range(0, Width * Height).Select(p => (ushort)(1000 + p * 5)).ToArray();
            pixels[0] = 1234;

            Assert.True(Run(pixels, 0, fillInactiveArea));

            var active = pixels.Skip(1).ToArray();
            Assert.Equal(expectedInactive, pixels[0]);
            Assert.True(active.Min() < 20000);
            Assert.True(active.Max() > 60000);
            Assert.Equal(active.OrderBy(v => v), active);
        }

        [Theory]
        [InlineData(255, 1000)]
        [InlineData(0, 0)]
        public void Apply_RefusesWithoutActiveOrNonZeroPixels(byte maskValue, ushort value)
        {
            var pixels = Enumerable.Repeat(value, Width * Height).ToArray();

            Assert.False(Run(pixels, maskValue, true));
            Assert.All(pixels, v => Assert.Equal(value, v));
        }

        [Fact]
        public void Apply_KeepsSaturatedPixelsWhite()
        {
            var pixels = Enumerable.Range(0, Width * Height).Select(p => (ushort)(1000 + p * 5)).ToArray();
            pixels[7] = ushort.MaxValue;

            Assert.True(Run(pixels, 255, true, 7));

            Assert.Equal(ushort.MaxValue, pixels[7]);
            Assert.True(pixels.Max() == ushort.MaxValue && pixels.Min() < 20000);
        }

        private static bool Run(ushort[] pixels, byte maskValue, bool fillInactiveArea, int activePixel = -1)
        {
            using (var mask = new Image<L8>(Width, Height, new L8(maskValue == 0 ? (byte)0 : maskValue)))
            {
                ...
            }
        }
    }
}
