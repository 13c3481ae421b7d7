using System.IO;
using System.IO.Compression;

namespace ALROLIA.Core
{
    /// <summary>
    /// GZip helpers; both take whole byte arrays and return new arrays.
    /// </summary>
    public static class CompressionHelper
    {
        public static byte[] Compress(byte[] data)
        {
            using (var outStream = new MemoryStream())
            {
                using (var gzipStream = new GZipStream(outStream, CompressionLevel.Optimal))
                {
                    gzipStream.Write(data, 0, data.Length);
                }
                return outStream.ToArray();
            }
        }

        public static byte[] Decompress(byte[] data)
        {
            using (var inStream = new MemoryStream(data))
            using (var outStream = new MemoryStream())
            {
                using (var gzipStream = new GZipStream(inStream, CompressionMode.Decompress))
                {
                    // Output size is bounded only by the input, a small payload can expand to a
                    // large array.
                    gzipStream.CopyTo(outStream);
                }
                return outStream.ToArray();
            }
        }
    }
}
