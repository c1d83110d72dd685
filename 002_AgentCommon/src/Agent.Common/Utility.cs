using System.IO;
using System.IO.Compression;

namespace Agent.Common
{
    public static class Utility
    {
        /// <summary>
        /// True while another process still holds the file open for writing.
        /// </summary>
        public static bool IsFileLocked(string path)
        {
            try
            {
                using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>
        /// Reverses the GZip compression that models are stored with.
        /// </summary>
        public static byte[] DecompressBytes(byte[] data)
        {
            using (var compressedStream = new MemoryStream(data))
            using (var zipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
            using (var decompressedStream = new MemoryStream())
            {
                zipStream.CopyTo(decompressedStream);
                return decompressedStream.ToArray();
            }
        }
    }
}
