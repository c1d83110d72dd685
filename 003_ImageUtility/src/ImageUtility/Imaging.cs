using System;
using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace ImageUtility
{
    /// <summary>
    /// Provides extensions to the ImageSharp class Image.
    /// </summary>
    public static class Imaging
    {

        #region Constants

        /// <summary>
        /// The minimum gamma amount.
        /// </summary>
        private const double MinGamma = 0.2;

        /// <summary>
        /// The neutral gamma amount. This will be exactly same as the original image.
        /// </summary>
        private const double NeutralGamma = 1.0;

        /// <summary>
        /// The maximum gamma amount.
        /// </summary>
        private const double MaxGamma = 5.0;

        /// <summary>
        /// The minimum radius of the kernel.
        /// </summary>
        private const int MinRadius = 3;

        /// <summary>
        /// The black threshold.
        /// </summary>
        private const int UnsharpBlackThreshold = 8;

        /// <summary>
        /// The white threshold.
        /// </summary>
        private const int UnsharpWhiteThreshold = 200;

        #endregion

        #region Methods

        /// <summary>
        /// Adjusts the gamma value of the image.
        /// </summary>
        /// <param name="image">The image to alter.</param>
        /// <param name="gammaAmount">The amount of gamma to apply.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The amount of gamma to apply is less than 0.2 or greater than 5.0.
        /// </exception>
        public static void Gamma(this Image<L8> image, double gammaAmount)
        {
            // Don't process if It would result in the same values
            if (Math.Abs(gammaAmount - NeutralGamma) < 0.01)
            {
                // Amounts within 0.01 of 1.0 return here before the range check, so only amounts
                // outside that band can throw.
                return;
            }

            // The table is built and validated before any pixel is touched, so an out-of-range
            // amount throws with the image unchanged.
            byte[] lookup = CalculateGammaLookupTable(gammaAmount);

            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    Span<L8> pixelRow = accessor.GetRowSpan(y);
                    for (int x = 0; x < pixelRow.Length; x++)
                    { 
                        // Get the pixel
                        ref L8 pixel = ref pixelRow[x];
                        // An L8 packed value is 0..255, so it indexes the 256-entry table
                        // directly.
                        pixel.PackedValue = lookup[pixel.PackedValue];
                    }
                }
            });
        }

        /// <summary>
        /// Calculates the lookup table for gamma transformation.
        /// </summary>
        /// <param name="amount">The amount of gamma to apply.</param>
        /// <returns>The lookup table as a <see cref="T:byte[]"/>.</returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The amount of gamma to apply is less than 0.2 or greater than 5.0.
        /// </exception>
        private static byte[] CalculateGammaLookupTable(double amount)
        {
            // Both bounds are inclusive, so exactly 0.2 and 5.0 are accepted.
            if (amount < MinGamma || amount > MaxGamma)
            {
                throw new ArgumentOutOfRangeException();
            }

            byte[] lookup = new byte[256];

            for (int v = 0; v < 256; ++v)
            {
                // Perform gamma transform.
                double gammaCorrection = 1.0 / amount;

                // Adding 0.5 rounds to nearest, and 0 and 255 map to themselves. With amount 2.0
                // and v = 64: (64/255)^0.5 = 0.501, times 255 = 127.7, plus 0.5 gives 128. Amounts
                // above 1 therefore brighten mid-tones and amounts below 1 darken them.
                lookup[v] = (byte)Math.Min(255, (int)(((255.0 * Math.Pow(v / 255.0, gammaCorrection)) + 0.5)));
            }

            return lookup;
        }

        /// <summary>
        /// Replaces each pixel component with the median of neighboring pixel components,
        /// defined by kernel of the given radius, weighted by the values in the kernel.
        /// </summary>
        /// <param name="image">The image to alter.</param>
        /// <param name="radius">The radius of the kernel.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The image cannot be processed within the given parameters.
        /// </exception>
        public static void Median(this Image<L8> image, int radius)
        {
            // Check the radius
            if (radius < MinRadius)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Get the half of the kernel sized rounded down. If the radius is even then
            // there is no true center so take the integer floor of the half value.
            int halfSide = (int)Math.Floor(radius / 2d);

            // Check that the radius is not greater than the image size.
            if (halfSide >= image.Width || halfSide >= image.Height)
            {
                // The mirror frame reads image row and column halfSide, so each dimension must
                // exceed halfSide. Radius 3 needs at least 2x2 pixels.
                throw new ArgumentOutOfRangeException();
            }

            // What is the length of the side of the kernel?
            // Always odd since 2n + 1 where n is an integer == Odd
            int side = halfSide * 2 + 1;
            // Radius 3 gives side 3 (9 values). Radius 4 and 5 both give side 5 (25 values). The
            // buffer is reused for every pixel.
            var medianData = new List<byte>(side * side);

            // This will always return the true median given we use Floor above.
            int medianIndex = (int)Math.Floor(((side * side) / 2d));

            // Create a copy of the original image with but frame the pixel values so that
            // we can process the original pixels in a sane way without resorting to out of
            // bounds tests. The length of the frame side is half the kernel size, rounded down.
            using (Image<L8> framedImage = GetFramedImage(image, halfSide))
            {
                // Loop through the pixels updating with the median of the local ones.
                image.ProcessPixelRows(framedImage, (imageAccessor, frameAccessor) =>
                {
                    for (int y = 0; y < imageAccessor.Height; y++)
                    {
                        Span<L8> pixelRow = imageAccessor.GetRowSpan(y);
                        for (int x = 0; x < pixelRow.Length; x++)
                        {
                            // Reset the counters
                            medianData.Clear();

                            // Image pixel (x, y) sits at (x + halfSide, y + halfSide) in the
                            // frame, so frame rows and columns from y and x up to side - 1 further
                            // form a window centred on it.
                            for (int i = y; i < y + side; i++)
                            {
                                Span<L8> slice = frameAccessor.GetRowSpan(i);
                                for (int j = x; j < x + side; j++)
                                {
                                    // Get the pixel
                                    ref L8 pixel = ref slice[j];
                                    medianData.Add(pixel.PackedValue);
                                }
                            }

                            // The sort is ascending. For side 3, medianIndex 4 is the fifth of
                            // nine values, the exact middle.
                            medianData.Sort();

                            // Update the original image with the median value.
                            ref L8 pixelToUpdate = ref pixelRow[x];
                            // Reads come only from the framed copy, so pixels already filtered
                            // here never feed later windows.
                            pixelToUpdate.PackedValue = medianData[medianIndex];
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Returns a copy of the image with its edges framed in such a way that the pixels
        /// surrounding it are the same as the those on the opposite.
        /// </summary>
        /// <param name="image">The image to reference.</param>
        /// <param name="halfSide">The length of the side of the frame.</param>
        /// <returns>
        /// The <see cref="Image{L8}"/> with framed pixel values.
        /// </returns>
        private static Image<L8> GetFramedImage(Image<L8> image, int halfSide)
        {
            // Clone the source image with expanded dimensions.
            Image<L8> clone = new Image<L8>(image.Width + (halfSide * 2), image.Height + (halfSide * 2));

            // Process each of the copied image's rows separately.
            clone.ProcessPixelRows(image, (frameAccessor, imageAccessor) =>
            {
                // Top band: frame row y takes image row halfSide - y, mirroring about row 0
                // without repeating it. With halfSide 2, frame rows 0 and 1 take image rows 2 and
                // 1.
                for (int y = 0; y < halfSide; y++)
                {
                    Span<L8> frameSide = frameAccessor.GetRowSpan(y);
                    Span<L8> imageSide = imageAccessor.GetRowSpan(halfSide - y);

                    // Vertical Left
                    for (int x = 0; x < halfSide; x++)
                    {
                        // Get the pixel
                        ref L8 framePixel = ref frameSide[x];
                        // Column halfSide - x mirrors about column 0. Because the source row is
                        // already mirrored, corner pixels are reflected on both axes.
                        ref L8 imagePixel = ref imageSide[halfSide - x];
                        framePixel = imagePixel;
                    }

                    // Horizontal Top
                    for (int x = halfSide; x < frameAccessor.Width - halfSide; x++)
                    {
                        // Get the pixel
                        ref L8 framePixel = ref frameSide[x];
                        ref L8 imagePixel = ref imageSide[x - halfSide];
                        framePixel = imagePixel;
                    }

                    // Vertical Right
                    for (int x = frameAccessor.Width - halfSide; x < frameAccessor.Width; x++)
                    {
                        // Get the pixel
                        ref L8 framePixel = ref frameSide[x];
                        // This reduces to 2(W - 1) - (x - halfSide), mirroring about the last
                        // column without repeating it. With W = 10 and halfSide 2, frame columns
                        // 12 and 13 take image columns 8 and 7.
                        ref L8 imagePixel = ref imageSide[imageAccessor.Width - 1 - (x - halfSide - (imageAccessor.Width - 1))];
                        framePixel = imagePixel;
                    }
                }

                // The middle band copies each image row shifted by halfSide, with only the side
                // columns mirrored.
                for (int y = halfSide; y < frameAccessor.Height - halfSide; y++)
                {
                    Span<L8> frameSide = frameAccessor.GetRowSpan(y);
                    Span<L8> imageSide = imageAccessor.GetRowSpan(y - halfSide);

                    // Horizontal Left
                    for (int x = 0; x < halfSide; x++)
                    {
                        // Get the pixel
                        ref L8 framePixel = ref frameSide[x];
                        ref L8 imagePixel = ref imageSide[halfSide - x];
                        framePixel = imagePixel;
                    }

                    // Middle
                    for (int x = halfSide; x < frameAccessor.Width - halfSide; x++)
                    {
                        // Get the pixel
                        ref L8 framePixel = ref frameSide[x];
                        ref L8 imagePixel = ref imageSide[x - halfSide];
                        framePixel = imagePixel;
                    }

                    // Horizontal Right
                    for (int x = frameAccessor.Width - halfSide; x < frameAccessor.Width; x++)
                    {
                        // Get the pixel
                        ref L8 framePixel = ref frameSide[x];
                        ref L8 imagePixel = ref imageSide[imageAccessor.Width - 1 - (x - halfSide - (imageAccessor.Width - 1))];
                        framePixel = imagePixel;
                    }
                }

                for (int y = frameAccessor.Height - halfSide; y < frameAccessor.Height; y++)
                {
                    Span<L8> frameSide = frameAccessor.GetRowSpan(y);
                    // This reduces to 2(H - 1) - (y - halfSide), mirroring about the last row.
                    // With H = 10 and halfSide 2, frame rows 12 and 13 take image rows 8 and 7.
                    Span<L8> imageSide = imageAccessor.GetRowSpan(imageAccessor.Height - 1 - (y - halfSide - (imageAccessor.Height - 1)));

                    // Vertical Left
                    for (int x = 0; x < halfSide; x++)
                    {
                        // Get the pixel
                        ref L8 framePixel = ref frameSide[x];
                        ref L8 imagePixel = ref imageSide[halfSide - x];
                        framePixel = imagePixel;
                    }

                    // Horizontal Bottom
                    for (int x = halfSide; x < frameAccessor.Width - halfSide; x++)
                    {
                        // Get the pixel
                        ref L8 framePixel = ref frameSide[x];
                        ref L8 imagePixel = ref imageSide[x - halfSide];
                        framePixel = imagePixel;
                    }

                    // Vertical Right
                    for (int x = frameAccessor.Width - halfSide; x < frameAccessor.Width; x++)
                    {
                        // Get the pixel
                        ref L8 framePixel = ref frameSide[x];
                        ref L8 imagePixel = ref imageSide[imageAccessor.Width - 1 - (x - halfSide - (imageAccessor.Width - 1))];
                        framePixel = imagePixel;
                    }
                }
            });

            // The caller owns the returned image and must dispose it.
            return clone;
        }

        /// <summary>
        /// Goes through all the pixels in the current image sharpening those that are dissimilar to their surrounding pixels
        /// and blurring those that are.
        /// </summary>
        /// <param name="image">The image to alter.</param>
        /// <param name="radius">The radius of the kernel.</param>
        /// <param name="amount">The amount of sharpening to apply.</param>
        ///  <exception cref="ArgumentOutOfRangeException">
        /// The image cannot be processed within the given parameters.
        /// </exception>
        public static void UnsharpMask(this Image<L8> image, int radius, int amount)
        {
            int[] divisors;
            int divisorIndex;
            float sideSquared;

            // The copy is overwritten with selective means while the original keeps its values for
            // the difference. The copy is disposed when this block ends.
            using (Image<L8> averagedImage = image.CloneAs<L8>())
            {
                // Create an image with the pixel values from the selective blur to subtract from the original image.
                // Selective blur replaces the values with those surrounding it unless it is above a certain contrast.
                // We use three different values, the maximum value, the closeness of that value to the threshold and the
                // number of pixels it is similar to so we can generate a mask accurately when applied to the difference
                // image. Selective blurring appears to be the better option as it gives a greater sense of detail by
                // giving less weight to those pixels above the upper threshold.
                divisors = SelectiveMeanImage(averagedImage, radius, UnsharpBlackThreshold, UnsharpWhiteThreshold);

                // Since we can't yet restructure an arbitrary array into one suitable for ProcessPixelRows, we
                // need to keep track of the index
                divisorIndex = 0;

                // This uses the same formula as SelectiveMeanImage, so sideSquared equals the
                // window size there. A divisor can never exceed it, which keeps the weight between
                // 0 and 1. The radius has already been validated by the call above.
                int side = (int)Math.Floor(radius / 2d) * 2 + 1;
                sideSquared = side * side;

                // Subtract the blurred image from the original, compute the convolution and create a new image to return.
                image.ProcessPixelRows(
                    averagedImage,
                    (imageAccessor, averagedAccessor) =>
                    {
                        // Loop through the pixels.
                        for (int y = 0; y < imageAccessor.Height; y++)
                        {
                            Span<L8> imagePixelRow = imageAccessor.GetRowSpan(y);
                            Span<L8> averagedPixelRow = averagedAccessor.GetRowSpan(y);
                            for (int x = 0; x < imagePixelRow.Length; x++)
                            {
                                // The divisors were stored row by row in the same order this loop
                                // visits pixels, and both images share dimensions. The running
                                // index only lines up because of this.
                                int divisor = divisors[divisorIndex];
                                ++divisorIndex;

                                // A zero count means no neighbour lay strictly between the
                                // thresholds. The averaged pixel then holds 0, so this pixel is
                                // left unchanged.
                                if (divisor == 0)
                                {
                                    continue;
                                }

                                // Get the pixel
                                ref L8 pixelToUpdate = ref imagePixelRow[x];
                                // Worked example: original 150, mean 120, 25 of 25 neighbours
                                // counted, amount 20 gives 30 x 1 x 2 = 60, so the result is 210.
                                // With only 10 counted it gives 30 x 0.4 x 2 = 24, so 174. A
                                // negative difference darkens. After clamping, the cast truncates,
                                // so 209.6 becomes 209.
                                ref L8 pixelAveraged = ref averagedPixelRow[x];

                                // If the divisor is non zero work out the amount to alter the pixel by. The divisor is a measure
                                // of how many of the surrounding pixels in the original matrix are entirely black or white.
                                float result = (pixelToUpdate.PackedValue - pixelAveraged.PackedValue) * (divisor / sideSquared);

                                // Let's tame that a bit based on set the amount
                                result *= amount / 10f;

                                // Add it to the original pixel. Return to the original values if nothing is changing.
                                result += pixelToUpdate.PackedValue;

                                // Check the values keeping it under 255.
                                pixelToUpdate.PackedValue = (byte)Math.Max(0, Math.Min(255, result));
                            }
                        }
                    });
            }
        }

        /// <summary>
        /// Returns the given image converted so that any pixel that is similar to the surrounding pixels (which
        /// are defined by a given kernel and its radius) within a set threshold is replaced with the average color
        /// else replaced by a special marker value.
        /// </summary>
        /// <param name="image">The image this method extends.</param>
        /// <param name="radius">The radius of the averaging filter kernel to be applied.</param>
        /// <param name="black">The black point in the image .</param>
        /// <param name="white">The white point in the image.</param>
        /// <returns>
        /// An array representing the number of pixels that satisfied the contition for the given point.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The image cannot be processed within the given parameters.
        /// </exception>
        private static int[] SelectiveMeanImage(Image<L8> image, int radius, int black, int white)
        {
            if (radius < MinRadius)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Get the half of the kernel sized rounded down. If the radius is even then
            // there is no true center so take the integer floor of the half value.
            int halfSide = (int)Math.Floor(radius / 2d);

            // Check that the radius is not greater than the image size.
            if (halfSide >= image.Width || halfSide >= image.Height)
            {
                throw new ArgumentOutOfRangeException();
            }

            // What is the length of the side of the kernel?
            // Always odd since 2n + 1 where n is an integer == Odd
            int side = halfSide * 2 + 1;

            // This holds one count per pixel in row-major order and is returned to the caller.
            int[] divisors = new int[image.Width * image.Height];

            // Since we can't yet restructure an arbitrary array into one suitable for ProcessPixelRows, we
            // need to keep track of the index
            int divisorIndex = 0;

            // Create a copy of the original image with but frame the pixel values so that
            // we can process the original pixels in a sane way without resorting to out of
            // bounds tests. The length of the frame side is half the kernel size, rounded down.
            using (Image<L8> framedImage = GetFramedImage(image, halfSide))
            {
                // Loop through the pixels updating with the average of the local ones.
                image.ProcessPixelRows(framedImage, (imageAccessor, frameAccessor) =>
                {
                    for (int y = 0; y < imageAccessor.Height; y++)
                    {
                        Span<L8> pixelRow = imageAccessor.GetRowSpan(y);
                        for (int x = 0; x < pixelRow.Length; x++)
                        {
                            // Reset the counters
                            int pixel = 0;
                            // The sum stays small enough for int. Radius 15 gives at most 225 x
                            // 255 = 57375.
                            int divisor = 0;

                            // The window is read from the framed copy, so writing means back into
                            // the image does not alter later windows.
                            for (int i = y; i < y + side; i++)
                            {
                                Span<L8> slice = frameAccessor.GetRowSpan(i);
                                for (int j = x; j < x + side; j++)
                                {
                                    // Get the pixel
                                    ref L8 componentPixel = ref slice[j];

                                    // The bounds are exclusive: with 8 and 200, only values 9 to
                                    // 199 enter the sum and the count.
                                    if (componentPixel.PackedValue > black && componentPixel.PackedValue < white)
                                    {
                                        pixel += componentPixel.PackedValue;
                                        ++divisor;
                                    }
                                }
                            }

                            // Store the divisor count
                            divisors[divisorIndex] = divisor;
                            ++divisorIndex;

                            // Update the original image with the average of the pixels
                            ref L8 pixelToUpdate = ref pixelRow[x];
                            if (divisor != 0)
                            {
                                // Integer division truncates, so neighbours 10 and 11 average to
                                // 10.
                                pixel /= divisor;
                            }
                            // With no qualifying neighbours the pixel is written as 0. Callers
                            // must use the returned count to tell this apart from a real mean.
                            pixelToUpdate.PackedValue = (byte)pixel;
                        }
                    }
                });
            }

            // On return the image holds the selective means and the array holds how many
            // neighbours produced each one.
            return divisors;
        }

        #endregion
    }
}
