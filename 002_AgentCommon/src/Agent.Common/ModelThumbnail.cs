/*
 * Draws a 320×240 grayscale picture of a model's vertices projected onto the X–Y plane.
 * ReadVertices recognises PLY, binary STL or ASCII STL and collects one float array per vertex.
 * Create scales the vertices uniformly to fit the picture, centres them and sets each vertex's
 * pixel to white before BitmapHelper turns the picture into the returned bytes. A model with no
 * vertices gives an all-black picture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ImageUtility;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Agent.Common
{
    /// <summary>
    /// Makes the thumbnail of a PLY or STL model: its vertices seen from the front, white on black.
    /// </summary>
    internal static class ModelThumbnail
    {
        private const int Width = 320;
        private const int Height = 240;

        public static byte[] Create(byte[] model)
        {
            var vertices = ReadVertices(model);
            using (var image = new Image<L8>(Width, Height))
            {
                if (vertices.Count > 0)
                {
                    float minX = vertices.Min(v => v[0]), maxX = vertices.Max(v => v[0]);
                    float minY = vertices.Min(v => v[1]), maxY = vertices.Max(v => v[1]);
                    // Uses the smaller of the two axis scales so the whole extent fits; for X from
                    // 0 to 10 and Y from 0 to 5, 319/10 = 31.9 and 239/5 = 47.8 give 31.9. The
                    // 1e-6 floor avoids division by zero when every vertex shares one coordinate.
                    var scale = Math.Min((Width - 1) / Math.Max(maxX - minX, 1e-6f), (Height - 1) / Math.Max(maxY - minY, 1e-6f));
                    foreach (var vertex in vertices)
                    {
                        // Adds half the unused width to centre the drawing; in the example above,
                        // 10 × 31.9 = 319 leaves an offset of 0.
                        var x = (int)((vertex[0] - minX) * scale + (Width - 1 - (maxX - minX) * scale) / 2);
                        // Measured down from maxY so that +Y points up in the picture; in the
                        // example, the Y extent 159.5 gives an offset of (239 − 159.5) / 2 =
                        // 39.75.
                        var y = (int)((maxY - vertex[1]) * scale + (Height - 1 - (maxY - minY) * scale) / 2);
                        image[x, y] = new L8(255);
                    }
                }

                return BitmapHelper.SanitizePreviewBitmap(image, true);
            }
        }

        private static List<float[]> ReadVertices(byte[] model)
        {
            var vertices = new List<float[]>();
            // Only the first 1024 bytes are decoded to test for the "ply" prefix.
            var text = Encoding.ASCII.GetString(model, 0, Math.Min(model.Length, 1024));
            if (text.StartsWith("ply"))
            {
                ReadPly(model, vertices);
            }
            else if (model.Length >= 84 && model.Length == 84 + 50 * BitConverter.ToUInt32(model, 80))
            {
                // Binary STL is an 80-byte header, a 4-byte triangle count, then 50 bytes per
                // triangle (a 12-byte normal, three 12-byte corners and 2 attribute bytes), so 2
                // triangles make 184 bytes. Starting 12 bytes into each record skips the normal.
                for (var offset = 84 + 12; offset + 36 <= model.Length; offset += 50)
                {
                    for (var corner = 0; corner < 3; corner++)
                    {
                        vertices.Add(ReadFloats(model, offset + corner * 12, 3));
                    }
                }
            }
            else
            {
                // Any other input is read as ASCII STL, taking the three numbers after each
                // "vertex " line.
                foreach (var line in Encoding.ASCII.GetString(model).Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("vertex ")))
                {
                    vertices.Add(ParseFloats(line.Substring(7)));
                }
            }

            return vertices;
        }

        private static void ReadPly(byte[] model, List<float[]> vertices)
        {
            // The binary data begins just after the newline that follows "end_header".
            var headerEnd = Array.IndexOf(model, (byte)'\n', Encoding.ASCII.GetString(model).IndexOf("end_header", StringComparison.Ordinal)) + 1;
            var header = Encoding.ASCII.GetString(model, 0, headerEnd).Split('\n').Select(l => l.Trim().Split(' ')).ToArray();
            var vertexCount = int.Parse(header.First(h => h[0] == "element" && h[1] == "vertex")[2], CultureInfo.InvariantCulture);
            // Keeps the property lines directly after "element vertex", in file order; their sizes
            // give the stride of one binary vertex.
            var vertexProperties = header.SkipWhile(h => !(h[0] == "element" && h[1] == "vertex")).Skip(1).TakeWhile(h => h[0] == "property").ToArray();
            if (header.Any(h => h[0] == "format" && h[1] == "ascii"))
            {
                var lines = Encoding.ASCII.GetString(model, headerEnd, model.Length - headerEnd).Split('\n');
                // In ASCII PLY, each of the first vertexCount lines after the header holds one
                // vertex.
                vertices.AddRange(lines.Take(vertexCount).Select(ParseFloats));
                return;
            }

            // Each vertex record is the sum of its property sizes; float x, y, z plus uchar r, g,
            // b make 12 + 3 = 15 bytes.
            var sizes = vertexProperties.Select(p => PropertySize(p[1])).ToArray();
            var vertexSize = sizes.Sum();
            // Stops early when the data ends before a full record.
            for (var index = 0; index < vertexCount && headerEnd + (index + 1) * vertexSize <= model.Length; index++)
            {
                // Reads the first three properties as x, y and z: as doubles when the first
                // property is 8 bytes wide, otherwise as floats.
                vertices.Add(sizes[0] == 8 ? ReadDoubles(model, headerEnd + index * vertexSize, 3) : ReadFloats(model, headerEnd + index * vertexSize, 3));
            }
        }

        private static int PropertySize(string type)
        {
            switch (type)
            {
                case "char": case "uchar": case "int8": case "uint8": return 1;
                case "short": case "ushort": case "int16": case "uint16": return 2;
                case "double": case "float64": return 8;
                // Every other type name, such as int, uint or float, counts as 4 bytes.
                default: return 4;
            }
        }

        private static float[] ReadFloats(byte[] data, int offset, int count)
        {
            return Enumerable.Range(0, count).Select(i => BitConverter.ToSingle(data, offset + i * 4)).ToArray();
        }

        private static float[] ReadDoubles(byte[] data, int offset, int count)
        {
            return Enumerable.Range(0, count).Select(i => (float)BitConverter.ToDouble(data, offset + i * 8)).ToArray();
        }

        private static float[] ParseFloats(string line)
        {
            // At most three numbers are kept, so any extra columns on a line are ignored.
            return line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(3).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
