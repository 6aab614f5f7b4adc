/*
 * Packs text into a Base64 string of gzip-compressed UTF-8 and unpacks it again.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BosBase
{
    /// <summary>
    /// AyCompress format: UTF-8 text, gzip, Base64.
    /// </summary>
    public static class BUtils
    {
        public static string AyCompress(ref string s)
        {
            using (MemoryStream output = new MemoryStream())
            {
                // The gzip stream must be disposed before ToArray so that its final block and
                // trailer reach the memory stream.
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    byte[] data = Encoding.UTF8.GetBytes(s ?? "");
                    gzip.Write(data, 0, data.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string AyDeCompress(ref string s)
        {
            // Null or empty input gives empty text; any other text that is not valid Base64 gzip
            // throws.
            if (string.IsNullOrEmpty(s))
                return "";
            using (GZipStream gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(s.Trim())), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gzip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
