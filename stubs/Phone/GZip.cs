// Phone stand-in: gzip for the platform's Compress/Decompress. The sync server stand-in compiles
// this file too, so both ends pack the database the same way.
using System.IO.Compression;

namespace CareTour.Phone
{
    static class GZip
    {
        public static byte[] Compress(byte[] data)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
                gzip.Write(data, 0, data.Length);
            return output.ToArray();
        }

        public static byte[] Decompress(byte[] data)
        {
            using var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            using var output = new MemoryStream();
            input.CopyTo(output);
            return output.ToArray();
        }
    }
}
