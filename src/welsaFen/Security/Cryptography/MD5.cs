using System;
using System.IO;
using System.Text;

namespace welsaFen.Security.Cryptography
{
    /// <summary>
    /// MD5 hashes as hex text: 32 upper-case hex digits (the sync server forms the login hash the
    /// same way). Strings are hashed as their UTF-8 bytes.
    /// </summary>
    public static class MD5
    {
        public static string GetHashString(string text)
        {
            return GetHashString(Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        public static string GetHashString(byte[] data)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return ToHex(md5.ComputeHash(data));
        }

        public static string GetHashString(Stream stream)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return ToHex(md5.ComputeHash(stream));
        }

        static string ToHex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", string.Empty);
        }
    }
}
