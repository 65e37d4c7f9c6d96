// Stand-in for the package BsDiff, which no registry here serves: applies a patch of the BSDIFF40
// format (32-byte header, then the bzip2 blocks of control triples, diff bytes and extra bytes).
// SharpZipLib does the bzip2.
using System;
using System.IO;
using ICSharpCode.SharpZipLib.BZip2;

namespace BsDiff
{
    public static class BinaryPatchUtility
    {
        const int HeaderSize = 32;

        /// <summary>
        /// This stub has no argument checks, so a null stream or factory fails with
        /// NullReferenceException when first used; the package's Apply throws ArgumentNullException
        /// instead.
        /// </summary>
        public static void Apply(Stream input, Func<Stream> openPatchStream, Stream output)
        {
            long controlLength, diffLength, newSize;
            using (var patch = openPatchStream())
            {
                var header = ReadExactly(patch, HeaderSize);
                if (System.Text.Encoding.ASCII.GetString(header, 0, 8) != "BSDIFF40")
                    throw new InvalidDataException("Kein BSDIFF40-Patch");
                controlLength = ReadOffset(header, 8);
                diffLength = ReadOffset(header, 16);
                newSize = ReadOffset(header, 24);
                if (controlLength < 0 || diffLength < 0 || newSize < 0)
                    throw new InvalidDataException("Patch-Kopf ungültig");
            }

            var old = new byte[input.Length];
            input.Position = 0;
            ReadUpTo(input, old);

            using (var control = OpenBlock(openPatchStream, HeaderSize))
            using (var diff = OpenBlock(openPatchStream, HeaderSize + controlLength))
            using (var extra = OpenBlock(openPatchStream, HeaderSize + controlLength + diffLength))
            {
                long oldPosition = 0, newPosition = 0;
                while (newPosition < newSize)
                {
                    var triple = ReadExactly(control, 24);
                    long addLength = ReadOffset(triple, 0), copyLength = ReadOffset(triple, 8), seek = ReadOffset(triple, 16);
                    if (addLength < 0 || copyLength < 0 || newPosition + addLength + copyLength > newSize)
                        throw new InvalidDataException("Patch beschädigt");

                    // diff bytes are added to the old bytes at the same place
                    var bytes = ReadExactly(diff, (int)addLength);
                    for (int i = 0; i < addLength; i++)
                        if (oldPosition + i >= 0 && oldPosition + i < old.Length)
                            bytes[i] += old[oldPosition + i];
                    output.Write(bytes, 0, bytes.Length);
                    newPosition += addLength;
                    oldPosition += addLength;

                    // extra bytes are new as they stand
                    bytes = ReadExactly(extra, (int)copyLength);
                    output.Write(bytes, 0, bytes.Length);
                    newPosition += copyLength;
                    oldPosition += seek;
                }
            }
            output.Flush();
        }

        static Stream OpenBlock(Func<Stream> openPatchStream, long offset)
        {
            var stream = openPatchStream();
            stream.Seek(offset, SeekOrigin.Begin);
            return new BZip2InputStream(stream);
        }

        /// <summary>
        /// An offset of the format: 8 bytes little-endian, the top bit of the last byte the sign.
        /// </summary>
        static long ReadOffset(byte[] buffer, int index)
        {
            long value = buffer[index + 7] & 0x7F;
            for (int i = 6; i >= 0; i--)
                value = value * 256 + buffer[index + i];
            return (buffer[index + 7] & 0x80) != 0 ? -value : value;
        }

        static int ReadUpTo(Stream stream, byte[] buffer)
        {
            int total = 0, read;
            while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
                total += read;
            return total;
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            if (ReadUpTo(stream, buffer) != count)
                throw new InvalidDataException("Patch zu kurz");
            return buffer;
        }
    }
}
