using System;
using System.IO;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.Metadata.Profiles.Icc;
using SixLabors.ImageSharp.Metadata.Profiles.Iptc;
using SixLabors.ImageSharp.Metadata.Profiles.Xmp;
using SixLabors.ImageSharp.Metadata;
using BitMiracle.LibTiff.Classic;
using SixLabors.ImageSharp.Processing;

namespace ImageUtility
{
    public static class BitmapHelper
    {
        /// <summary>
        /// Used only when the output is grayscale JPEG; RGB JPEGs leave quality to the encoder.
        /// </summary>
        private const int DefaultJpegGrayQuality = 96;

        /// <summary>
        /// Checks whether the buffer is a valid 3d model
        /// (supports STL of both binary and ascii types as well as .ply)
        /// </summary>
        public static bool IsModelFile(byte[] model)
        {
            //Check for header of ply format (like the D of the jfif header,"ply" is the interesting part)
            if (model.Length < 3 || model[0] != (byte)'p' || model[1] != (byte)'l' || model[2] != (byte)'y')
            {
                //Also check to see if can verify the header for ascii stl
                // The (optional) header for ascii formatted STL.
                // e.g.: "solid MYSTLFILE"
                if (model.Length < 5 || Encoding.ASCII.GetString(model, 0, 5) != "solid")
                {
                    //Additionally maybe it's an stl in binary form - can't verify via header so we'll try to check against the test cases in the rest of the buffer
                    //In binary format, an stl is the header, followed by the number of faces, followed by the rest of the faces (at 50 bytes each)
                    //Calculate what the binary file size should be (if it is binary stl) and if they're equal then it's fine
                    if (model.Length < 84 ||
                        model.Length != 84u + BitConverter.ToUInt32(model, 80) * 50u)
                        return false;
                }
            }
            // Reached when the data starts with "ply" or "solid", or when its length matches a
            // binary STL: an 80-byte header, a 4-byte face count and 50 bytes per face, e.g. 2
            // faces give 84 + 2 * 50 = 184 bytes.
            return true;
        }

        /// <summary>
        /// Check whether the file is a 3D volume image.
        /// (meaning, an image with one or more slices)
        /// </summary>
        public static bool IsVolumeFile(string path)
        {
            // Any failure to open or read the file is swallowed and reported as "not a volume".
            try
            {
                // 128-byte preamble plus the 4-byte "DICM" marker.
                const int HeaderLength = 132;
                //We'll read the first 132 bytes into a buffer to perform much more efficient checking
                //of multiple bytes in the header
                byte[] buffer = new byte[HeaderLength];
                int bytesRead;
                using (FileStream reader = File.OpenRead(path))
                {
                    bytesRead = reader.Read(buffer, 0, buffer.Length);
                }
                
                //Make sure we actually got the filetype and the file is long enough for us to do our check after
                if (bytesRead >= HeaderLength)
                {
                    //The first 128 bytes of DICOM files are a "preamble" and will not include the magic four,
                    //so we'll skip those bytes as mentioned on https://www.dicomstandard.org/news-dir/current/docs/sitecore/PS3-10/ps3-10_2016_04_14.pdf#page=9
                    //http://dicomiseasy.blogspot.com/2012/07/chapter-4-reading-dicom-file.html tells us to look at box 132 for our 4 bytes.
                    //This will show up as "DICM" and is defined by the DICOM spec to be a definitive sign of the image being
                    //DICOM - however, this doesn't protect against "no dicom in the tail end of the file"
                    if (buffer[128] == 'D' && buffer[129] == 'I' && buffer[130] == 'C' && buffer[131] == 'M')
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Checks whether a given byte array is a JFIF image
        /// </summary>
        public static bool IsJpegFile(byte[] image)
        {
            //The "magic" of JFIF is stored in the first three bytes - check for it here
            return image.Length >= 3 && image[0] == 0xFF && image[1] == 0xD8 && image[2] == 0xFF;
        }

        /// <summary>
        /// Checks whether a given file is a TIFF image
        /// </summary>
        public static bool IsTiffFile(string filename)
        {
            // Detecting TIFF, http://stackoverflow.com/a/14997165
            byte[] imageData = new byte[4];
            // Unlike IsVolumeFile, errors opening the file are not caught here and reach the
            // caller.
            using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                if (file.Read(imageData, 0, imageData.Length) != 4)
                    return false;
            }
            // "II" (73, 73) marks little-endian TIFF with 42 stored as 42, 0; "MM" (77, 77) marks
            // big-endian with 0, 42.
            if (((imageData[0] == 77 && imageData[1] == 77)
                && (imageData[2] == 0 && imageData[3] == 42))
                || ((imageData[0] == 73 && imageData[1] == 73)
                && (imageData[2] == 42 && imageData[3] == 0)))
                    return true;
            else
                return false;
        }

        /// <summary>
        /// Loads a TIFF image from disk
        /// </summary>
        public static Image LoadTiffFromFile(string filename)
        {
            Image image;
            using (var tiff=Tiff.Open(filename, "r"))
            {
                var height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                var width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();

                
                // Check the bit depth of the image
                var depth = tiff.GetField(TiffTag.BITSPERSAMPLE)[0].ToShort();
                // Only unsigned 16-bit single-sample images take this path and become 8-bit
                // grayscale; every other layout goes through the RGBA raster below.
                if (tiff.GetFieldDefaulted(TiffTag.SAMPLEFORMAT)[0].ToShort() == (short)SampleFormat.UINT && depth == 16
                    && tiff.GetFieldDefaulted(TiffTag.SAMPLESPERPIXEL)[0].ToShort() == 1)
                {
                    // Load in the image.
                    var scanLine = new Byte[tiff.ScanlineSize()];
                    var data = new UInt16[width * height];
                    UInt16 maximum = 0;
                    for (int i = 0; i < height; i++)
                    {
                        tiff.ReadScanline(scanLine, i);
                        for (int j = 0; j < width; j++)
                        {
                            // Each sample takes two bytes of the scanline, so sample j starts at
                            // byte j * 2.
                            data[j + i * width] = System.BitConverter.ToUInt16(scanLine, j*2);
                            // The largest value decides the scale factor used after the whole
                            // image has been read.
                            maximum = Math.Max(data[j + i * width], maximum);
                        }
                    }

                    // The divisor is chosen from the brightest sample so the range fits in 8 bits:
                    // up to 255 is kept as is, 12-bit data is divided by 16 (4095 / 16 = 255), and
                    // anything larger by 256 (65535 / 256 = 255).
                    int correction;
                    // Convert to an 8-bit image.
                    if (maximum <= 255)
                        correction = 1;
                    else if (maximum <= 4095)
                        correction = 16;
                    else
                        correction = 256;

                    image = new Image<L8>(width, height);
                    ((Image<L8>)image).ProcessPixelRows(accessor =>
                    {
                        for (int y = 0; y < accessor.Height; y++)
                        {
                            var pixelRow = accessor.GetRowSpan(y);
                            for (int x = 0; x < pixelRow.Length; x++)
                            {
                                // Integer division truncates, so values are rounded down to the
                                // nearest 8-bit level.
                                pixelRow[x].PackedValue = (byte)(data[x + y * width] / correction);
                            }
                        }
                    });
                }
                else
                {
                    // Load the image in as an int raster, because Sixlabors.ImageSharp
                    // can't easily do. We process the image channel at a time.
                    var raster = new Int32[height * width];
                    // A raster that cannot be read aborts the load with an exception instead of
                    // returning a partial image.
                    if (!tiff.ReadRGBAImage(width, height, raster))
                        throw new Exception("Could not read the tiff raster information.");

                    image = new Image<Argb32>(width, height);
                    ((Image<Argb32>)image).ProcessPixelRows(accessor =>
                    {
                        for (int y = 0; y < accessor.Height; y++)
                        {
                            var pixelRow = accessor.GetRowSpan(y);
                            // ReadRGBAImage fills the raster with its origin at the lower-left
                            // corner, so output row y is read from raster row height - y - 1 to
                            // turn the image right side up.
                            int index = (accessor.Height - y - 1) * (pixelRow.Length);
                            for (int x = 0; x < pixelRow.Length; x++)
                            {
                                var color = raster[index++];
                                pixelRow[x].B = (byte)Tiff.GetB(color);
                                pixelRow[x].G = (byte)Tiff.GetG(color);
                                pixelRow[x].R = (byte)Tiff.GetR(color);
                                pixelRow[x].A = (byte)Tiff.GetA(color);
                            }
                        }
                    }); 
                }
            }
            return image;
        }

        /// <summary>
        /// Works on a converted clone, so the caller's image keeps its metadata and pixel format;
        /// the result is always PNG.
        /// </summary>
        public static byte[] SanitizePreviewBitmap(Image image, bool createGrayscale)
        {
            //Convert to 8 bit and full RGB or grayscale image
            // and process as png (used for the preview)
            using (var bitmap = createGrayscale ? ((Image)image.CloneAs<L8>()) : (Image)image.CloneAs<Rgb24>())
            {
                ClearImageMetadata(bitmap);
                return SaveImageAsPng(bitmap, createGrayscale);
            }
        }

        /// <summary>
        /// Takes two copies of the given image and processes them into the right formats for a recovery operation
        /// </summary>
        /// <param name="image">the image to process</param>
        public static byte[][] SanitizeRecoveryBitmap(Image image, bool createGrayscale, bool isJpeg)
        {
            var result = new byte[2][];

            //Convert to 8 bit and full RGB or grayscale image, x2
            // and process as jpeg or png
            using (var bitmap = createGrayscale ? ((Image)image.CloneAs<L8>()) : (Image)image.CloneAs<Rgb24>())
            {
                ClearImageMetadata(bitmap);
                result[0] = isJpeg ? SaveImageAsJpeg(bitmap, createGrayscale, DefaultJpegGrayQuality) : SaveImageAsPng(bitmap, createGrayscale);

                //Make a thumbnail version of the image for the gallery
                bitmap.Mutate(x => x.Resize(CalculateThumbnailSize(image.Size(), IdealThumbnailSize)));

                // The resize mutates bitmap in place, so the full-size copy must be encoded before
                // it; the thumbnail size comes from the source image, which has the same
                // dimensions as the clone.
                result[1] = isJpeg ? SaveImageAsJpeg(bitmap, createGrayscale, DefaultJpegGrayQuality) : SaveImageAsPng(bitmap, createGrayscale);
            }

            return result;
        }

        /// <summary>
        /// Takes two copies of the given image and processes them into the right formats for a save
        /// operation
        /// </summary>
        /// <param name="image">the image to process</param>
        public static byte[][] SanitizeBitmap(Image image, SanitizeSettings settings)
        {
            var result = new byte[2][];

            //Convert to 8 bit and full RGB or grayscale image, x2
            // and process as jpeg or png
            using (var bitmap = settings.CreateGrayscale ? ((Image)image.CloneAs<L8>()) : (Image)image.CloneAs<Rgb24>())
            {
                ClearImageMetadata(bitmap);

                // Filters run only on grayscale output, in the order gamma, median, unsharp mask,
                // median; the gamma setting is a percentage, e.g. 120 gives 1.2.
                if (settings.CreateGrayscale)
                {
                    // Remove noise from the image for better quality.
                    if (settings.ApplyGamma)
                        Imaging.Gamma((Image<L8>)bitmap, settings.GammaAmount / 100.0);
                    if (settings.ApplyPreMedian)
                        Imaging.Median((Image<L8>)bitmap, settings.PreMedianRadius);
                    if (settings.ApplyUnsharpMask)
                        Imaging.UnsharpMask((Image<L8>)bitmap, settings.UnsharpMaskRadius, settings.UnsharpMaskAmount);
                    if (settings.ApplyPostMedian)
                        Imaging.Median((Image<L8>)bitmap, settings.PostMedianRadius);
                }
                
                // RGB output is always JPEG; grayscale output is PNG unless ForceJpeg is set.
                result[0] = !settings.CreateGrayscale || settings.ForceJpeg
                    ? SaveImageAsJpeg(bitmap, settings.CreateGrayscale, settings.GrayscaleJpegQuality)
                    : SaveImageAsPng(bitmap, settings.CreateGrayscale);

                //Make a thumbnail version of the image for the gallery
                bitmap.Mutate(x => x.Resize(CalculateThumbnailSize(image.Size(), IdealThumbnailSize)));

                result[1] = !settings.CreateGrayscale || settings.ForceJpeg
                    ? SaveImageAsJpeg(bitmap, settings.CreateGrayscale, settings.GrayscaleJpegQuality)
                    : SaveImageAsPng(bitmap, settings.CreateGrayscale);
            }

            return result;
        }

        private static readonly Size IdealThumbnailSize = new Size(320, 240);

        /// <summary>
        /// Calculates the size of the thumbnail in relation to the image, mostly used
        /// for the gallery view
        /// </summary>
        private static Size CalculateThumbnailSize(Size imageSize, Size thumbnailSize)
        {
            // Fits the image inside the box while keeping its aspect ratio, e.g. 1600x900 gives
            // ratios 5 and 3.75, so the height becomes 900 / 5 = 180 and the result is 320x180.
            // Smaller images are scaled up, e.g. 160x120 becomes 320x240.
            int tWidth = thumbnailSize.Width, tHeight = thumbnailSize.Height;

            float hRatio = (float)imageSize.Width / thumbnailSize.Width;
            float vRatio = (float)imageSize.Height / thumbnailSize.Height;

            // The larger ratio is the side that hits the box edge first; the other side is shrunk
            // by the same ratio.
            if (hRatio > vRatio)
            {
                tHeight = (int)(imageSize.Height / hRatio);
            }
            else
            {
                tWidth = (int)(imageSize.Width / vRatio);
            }

            return new Size(tWidth, tHeight);
        }

        private static byte[] SaveImageAsPng(Image image, bool createGrayscale)
        {
            using (var memoryStream = new MemoryStream())
            {
                // The color type matches the clone's pixel format, L8 or Rgb24.
                image.SaveAsPng(memoryStream, new PngEncoder()
                {
                    BitDepth = PngBitDepth.Bit8,  // else the source PNG's bit depth (1/2/4/16) is inherited
                    ColorType = createGrayscale ? PngColorType.Grayscale : PngColorType.Rgb
                });
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Quality is passed only for grayscale output; null lets the encoder use its default.
        /// </summary>
        private static byte[] SaveImageAsJpeg(Image image, bool createGrayscale, int? grayscaleJpegQuality)
        {
            using (var memoryStream = new MemoryStream())
            {
                image.SaveAsJpeg(memoryStream, new JpegEncoder()
                {
                    ColorType = createGrayscale ? JpegColorType.Luminance : JpegColorType.Rgb,
                    Quality = createGrayscale ? grayscaleJpegQuality : null
                });
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Clears the metadata from a given image
        /// </summary>
        /// <param name="image"></param>
        private static void ClearImageMetadata(Image image)
        {
            // Many tools remove the exif information when resizing the image.
            image.Metadata.ExifProfile = null;
            // Also remove ICC profiles, because they could potentially mis-align colors with the machine result.
            image.Metadata.IccProfile = null;
            // IPTC and XMP are cleared as well so no embedded profile survives in the output.
            image.Metadata.IptcProfile = null;
            image.Metadata.XmpProfile = null;
            // Default to 96 resolution and DPI units.
            image.Metadata.HorizontalResolution = 96.0;
            // Resolution is reset to a fixed 96 DPI so every output carries the same value
            // regardless of the source.
            image.Metadata.VerticalResolution = 96.0;
            image.Metadata.ResolutionUnits = PixelResolutionUnit.PixelsPerInch;
        }
    }
}
