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
            // Pixel 0 is the one masked pixel, so only the fill mode decides its value.
            var pixels = Ramp();
            pixels[0] = 1234;
            // An untouched copy to compute the expected stretch from.
            var input = Ramp();

            Assert.True(Run(pixels, 1, fillInactiveArea));

            // Uniform ramp 1050..10950: the EQ point is the top 0.5 % (10950), stretched linearly to 65535;
            // the anatomy centre lies above mid-grey, so no tone curve is added.
            Assert.Equal(expectedInactive, pixels[0]);
            // For example, 1050 * 65535 / 10950 ≈ 6284.2, so 6284 is expected.
            Assert.Equal(input.Skip(1).Select(v => (ushort)Math.Round(v * 65535.0 / 10950)), pixels.Skip(1));
        }

        /// <summary>
        /// The first case masks all 200 pixels, leaving no active ones. The second leaves all
        /// pixels active but black. Either refusal must leave the buffer unchanged.
        /// </summary>
        [Theory]
        [InlineData(Width * Height, 1000)]
        [InlineData(0, 0)]
        public void Apply_RefusesWithoutActiveOrNonBlackPixels(int inactivePixels, ushort value)
        {
            var pixels = Enumerable.Repeat(value, Width * Height).ToArray();

            Assert.False(Run(pixels, inactivePixels, true));
            Assert.All(pixels, v => Assert.Equal(value, v));
        }

        [Fact]
        public void Apply_KeepsSaturatedPixelsWhite()
        {
            var pixels = Ramp();
            // A saturated input must stay 65535 after the stretch.
            pixels[7] = ushort.MaxValue;

            Assert.True(Run(pixels, 0, true));

            Assert.Equal(ushort.MaxValue, pixels[7]);
        }

        private static ushort[] Ramp()
        {
            return Enumerable.Range(0, Width * Height).Select(p => (ushort)(1000 + p * 50)).ToArray();
        }

        private static bool Run(ushort[] pixels, int inactivePixels, bool fillInactiveArea)
        {
            // Pinned so the address stays valid while Apply writes through it. It is freed in
            // finally, or the array would stay pinned.
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                using (var mask = new Image<L8>(Width, Height))
                {
                    // Masks the first pixels row-major from the top left; 255 marks a pixel
                    // inactive.
                    for (int p = 0; p < inactivePixels; p++)
                        mask[p % Width, p / Width] = new L8(255);
                    return AutoExposure.Apply(handle.AddrOfPinnedObject(), mask, Width, Height, fillInactiveArea);
                }
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
