/*
 * Checks BitmapHelper end to end by building small synthetic images in memory or as temporary TIFF
 * files, running them through the sanitize and load methods, and re-reading the output bytes with
 * ImageSharp. The Sanitize tests expect an array whose first entry is the full image and whose
 * second is the thumbnail. CheckEncoded asserts format, size and bit depth, and Pixels flattens an
 * output to gray bytes for value checks. The sniffer test feeds magic-byte prefixes and near
 * misses to IsModelFile, IsJpegFile and IsTiffFile.
 */
using System;
using System.IO;
using System.Text;
using BitMiracle.LibTiff.Classic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace ImageUtility.Tests
{
    public class BitmapHelperTests
    {
        /// <summary>
        /// The rows cover three cases: grayscale PNG at 8 bits, grayscale forced to JPEG at the 50
        /// set as GrayscaleJpegQuality, and color JPEG at 75 without ForceJpeg. Quality 0 skips the
        /// JPEG quality check. In every row the thumbnail doubles both sides, 160×60 to 320×120 and
        /// 60×120 to 120×240.
        /// </summary>
        [Theory]
        [InlineData(true, false, 160, 60, "PNG", 8, 0, 320, 120)]
        [InlineData(true, true, 160, 60, "JPEG", 8, 50, 320, 120)]
        [InlineData(false, false, 60, 120, "JPEG", 24, 75, 120, 240)]
        public void SanitizeBitmap_EncodesByTypeAndFitsThumbnail(bool createGrayscale, bool forceJpeg, int width, int height,
            string format, int bitsPerPixel, int quality, int thumbnailWidth, int thumbnailHeight)
        {
            using (var image = new Image<Rgb24>(width, height, new Rgb24(200, 100, 50)))
            {
                var settings = new SanitizeSettings { CreateGrayscale = createGrayscale, ForceJpeg = forceJpeg, GrayscaleJpegQuality = 50 };
                var result = BitmapHelper.SanitizeBitmap(image, settings);

                CheckEncoded(result[0], format, width, height, bitsPerPixel);
                CheckEncoded(result[1], format, thumbnailWidth, thumbnailHeight, bitsPerPixel);
                if (quality != 0)
                    Assert.Equal(quality, Image.Identify(result[0]).Metadata.GetJpegMetadata().Quality);
            }
        }

        [Fact]
        public void SanitizeBitmap_AppliesGammaAndMedianToImageAndThumbnail()
        {
            using (var image = new Image<L8>(16, 12, new L8(128)))
            {
                // A lone bright pixel sits in a flat field of 128. The median must erase it and
                // gamma 80 must map 128 to 108, so every pixel of both outputs ends at 108.
                image[5, 5] = new L8(255);
                var settings = new SanitizeSettings { ApplyGamma = true, GammaAmount = 80, ApplyPreMedian = true };
                var result = BitmapHelper.SanitizeBitmap(image, settings);

                foreach (var bytes in result)
                    Assert.All(Pixels(bytes), v => Assert.Equal(108, v));
            }
        }

        [Fact]
        public void SanitizeBitmap_UnsharpMaskSteepensEdges()
        {
            using (var image = new Image<L8>(12, 12, new L8(60)))
            {
                // Builds a hard vertical edge: columns 0 to 5 stay 60 and columns 6 to 11 become
                // 160.
                for (int y = 0; y < 12; y++)
                    for (int x = 6; x < 12; x++)
                        image[x, y] = new L8(160);
                var settings = new SanitizeSettings { ApplyUnsharpMask = true, UnsharpMaskRadius = 3 };
                var result = Pixels(BitmapHelper.SanitizeBitmap(image, settings)[0]);

                // Pixels is row-major, so offset 3 with length 6 is row 0, columns 3 to 8. The
                // dark side undershoots to 0 at column 5 and the bright side overshoots to 228 at
                // column 6, while columns 3, 4, 7 and 8 keep their values at radius 3.
                Assert.Equal(new byte[] { 60, 60, 0, 228, 160, 160 }, result.AsSpan(3, 6).ToArray());
            }
        }

        [Theory]
        [InlineData(true, 8)]
        [InlineData(false, 24)]
        public void SanitizePreviewBitmap_GivesPng(bool createGrayscale, int bitsPerPixel)
        {
            using (var image = new Image<Rgb24>(40, 30, new Rgb24(200, 100, 50)))
            {
                // The preview keeps the 40×30 size, with 8 bits per pixel for grayscale and 24 for
                // color.
                CheckEncoded(BitmapHelper.SanitizePreviewBitmap(image, createGrayscale), "PNG", 40, 30, bitsPerPixel);
            }
        }

        [Theory]
        [InlineData(true, "JPEG")]
        [InlineData(false, "PNG")]
        public void SanitizeRecoveryBitmap_KeepsSourceFormat(bool isJpeg, string format)
        {
            using (var image = new Image<L8>(160, 60, new L8(90)))
            {
                // The thumbnail is expected at double size, 320×120, in the same format as the
                // main image.
                var result = BitmapHelper.SanitizeRecoveryBitmap(image, true, isJpeg);

                CheckEncoded(result[0], format, 160, 60, 8);
                CheckEncoded(result[1], format, 320, 120, 8);
            }
        }

        [Fact]
        public void SanitizeBitmap_PngDropsSourceBitDepth()
        {
            byte[] source;
            using (var image = new Image<L16>(8, 8, new L16(40000)))
            using (var stream = new MemoryStream())
            {
                // Saving at 16 bits lets the test show that the output is still written as an
                // 8-bit PNG.
                image.SaveAsPng(stream, new PngEncoder { BitDepth = PngBitDepth.Bit16 });
                source = stream.ToArray();
            }
            using (var image = Image.Load(source))
            {
                var result = BitmapHelper.SanitizeBitmap(image, new SanitizeSettings())[0];

                var png = Image.Identify(result).Metadata.GetPngMetadata();
                Assert.Equal(PngBitDepth.Bit8, png.BitDepth);
            }
        }

        /// <summary>
        /// Each row writes value and maximum across the top row and zeros below. The expected gray
        /// results match 1600×255/4095 ≈ 99.6 → 100 and 4095 → 255 when the maximum is 4095, but
        /// 2048/256 = 8 and 4096/256 = 16 when it is 4096. A maximum of 255 leaves 100 and 255 as
        /// written.
        /// </summary>
        [Theory]
        [InlineData(8, 100, 255, 100, 255)]
        [InlineData(16, 100, 255, 100, 255)]
        [InlineData(16, 1600, 4095, 100, 255)]
        [InlineData(16, 2048, 4096, 8, 16)]
        public void LoadTiffFromFile_ReadsGrayValuesTopRowFirst(int bits, int value, int maximum, int expectedValue, int expectedMaximum)
        {
            var path = Path.GetTempFileName();
            try
            {
                using (var tiff = Tiff.Open(path, "w"))
                {
                    tiff.SetField(TiffTag.IMAGEWIDTH, 2);
                    tiff.SetField(TiffTag.IMAGELENGTH, 2);
                    tiff.SetField(TiffTag.BITSPERSAMPLE, bits);
                    tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                    tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                    tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    // Both rows go in a single strip.
                    tiff.SetField(TiffTag.ROWSPERSTRIP, 2);
                    var rows = new[] { new[] { value, maximum }, new[] { 0, 0 } };
                    for (int y = 0; y < 2; y++)
                    {
                        // Each row holds two samples, which is 2 bytes at 8 bits and 4 bytes at
                        // 16.
                        var line = new byte[2 * bits / 8];
                        for (int x = 0; x < 2; x++)
                        {
                            // 16-bit samples go in through BitConverter, which uses host byte
                            // order.
                            if (bits == 8)
                                line[x] = (byte)rows[y][x];
                            else
                                BitConverter.GetBytes((ushort)rows[y][x]).CopyTo(line, x * 2);
                        }
                        tiff.WriteScanline(line, y);
                    }
                }

                using (var image = BitmapHelper.LoadTiffFromFile(path))
                using (var gray = image.CloneAs<L8>())
                {
                    // 8-bit sources are expected to load as a 32-bit pixel type, and 16-bit
                    // sources as an 8-bit one.
                    Assert.Equal(bits == 8 ? 32 : 8, image.PixelType.BitsPerPixel);
                    Assert.Equal(new[] { expectedValue, expectedMaximum, 0, 0 },
                        new int[] { gray[0, 0].PackedValue, gray[1, 0].PackedValue, gray[0, 1].PackedValue, gray[1, 1].PackedValue });
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void LoadTiffFromFile_ReadsSixteenBitColorChannels()
        {
            var path = Path.GetTempFileName();
            try
            {
                using (var tiff = Tiff.Open(path, "w"))
                {
                    tiff.SetField(TiffTag.IMAGEWIDTH, 2);
                    tiff.SetField(TiffTag.IMAGELENGTH, 1);
                    tiff.SetField(TiffTag.BITSPERSAMPLE, 16);
                    tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                    tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                    tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    var line = new byte[12];
                    // These are two RGB pixels of three 16-bit samples each. Each expected 8-bit
                    // channel is the high byte, for example 0xC800 = 51200 and 51200 / 256 = 200,
                    // or 0xF000 / 256 = 240.
                    var samples = new ushort[] { 0xC800, 0x6400, 0x3200, 0x1400, 0x2800, 0xF000 };
                    for (int i = 0; i < samples.Length; i++)
                        BitConverter.GetBytes(samples[i]).CopyTo(line, i * 2);
                    tiff.WriteScanline(line, 0);
                }

                using (var image = BitmapHelper.LoadTiffFromFile(path))
                using (var color = image.CloneAs<Rgb24>())
                {
                    Assert.Equal(new Size(2, 1), image.Size());
                    Assert.Equal(new Rgb24(200, 100, 50), color[0, 0]);
                    Assert.Equal(new Rgb24(20, 40, 240), color[1, 0]);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void FileSniffers_RecognizeTheirMagic()
        {
            // A binary STL has an 80-byte header, a 4-byte triangle count at offset 80, then 50
            // bytes per triangle. Here 84 + 2×50 = 184 bytes fits a count of 2, and setting 3
            // makes the length disagree, which must be rejected.
            var binaryStl = new byte[84 + 2 * 50];
            binaryStl[80] = 2;
            Assert.True(BitmapHelper.IsModelFile(Encoding.ASCII.GetBytes("ply\nformat ascii 1.0")));
            Assert.True(BitmapHelper.IsModelFile(Encoding.ASCII.GetBytes("solid cube")));
            Assert.True(BitmapHelper.IsModelFile(binaryStl));
            binaryStl[80] = 3;
            Assert.False(BitmapHelper.IsModelFile(binaryStl));
            // Starts with "plot", so neither the "ply" nor the "solid" prefix matches.
            Assert.False(BitmapHelper.IsModelFile(Encoding.ASCII.GetBytes("plot solid")));
            Assert.False(BitmapHelper.IsModelFile(new byte[0]));

            // JPEG needs FF D8 FF at the start. The PNG signature fails, and two bytes are too
            // short to match.
            Assert.True(BitmapHelper.IsJpegFile(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }));
            Assert.False(BitmapHelper.IsJpegFile(new byte[] { 0x89, 0x50, 0x4E, 0x47 }));
            Assert.False(BitmapHelper.IsJpegFile(new byte[] { 0xFF, 0xD8 }));

            var path = Path.GetTempFileName();
            try
            {
                // Little-endian "II*\0" and big-endian "MM\0*" are the two TIFF headers, and
                // WriteAllText writes "\0" as a zero byte.
                Assert.All(new[] { "II*\0", "MM\0*" }, magic =>
                {
                    File.WriteAllText(path, magic + "rest");
                    Assert.True(BitmapHelper.IsTiffFile(path));
                });
                // Swapped marker order and a three-byte truncation must both fail.
                Assert.All(new[] { "II\0*", "MM*\0", "II*" }, magic =>
                {
                    File.WriteAllText(path, magic);
                    Assert.False(BitmapHelper.IsTiffFile(path));
                });
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Identifies the image from its header only, then asserts the detected format name, size
        /// and bits per pixel.
        /// </summary>
        private static void CheckEncoded(byte[] bytes, string format, int width, int height, int bitsPerPixel)
        {
            Assert.Equal(format, Image.DetectFormat(bytes).Name);
            var info = Image.Identify(bytes);
            Assert.Equal(new Size(width, height), info.Size());
            Assert.Equal(bitsPerPixel, info.PixelType.BitsPerPixel);
        }

        /// <summary>
        /// Decodes as L8, converting color to gray, and returns one byte per pixel in row-major
        /// order.
        /// </summary>
        private static byte[] Pixels(byte[] bytes)
        {
            using (var image = Image.Load<L8>(bytes))
            {
                var pixels = new byte[image.Width * image.Height];
                image.CopyPixelDataTo(pixels);
                return pixels;
            }
        }
    }
}
