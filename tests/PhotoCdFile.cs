using System;
using System.IO;
using System.Text;

namespace pcdMagic.Tests
{
    /// <summary>
    /// Writes a small Photo CD image file: the Image Pack Information header and the Base/16,
    /// Base/4 and Base images, each grey in its top half and red in its bottom half.
    /// </summary>
    internal static class PhotoCdFile
    {
        public static string Write(Action<byte[]> setHeader = null)
        {
            byte[] file = new byte[0x30000 + 768 * 512 * 3 / 2];
            Encoding.ASCII.GetBytes("PCD_IPI").CopyTo(file, 0x800);
            setHeader?.Invoke(file);
            WriteImage(file, 0x2000, 192, 128);
            WriteImage(file, 0xB800, 384, 256);
            WriteImage(file, 0x30000, 768, 512);
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pcd");
            File.WriteAllBytes(path, file);
            return path;
        }

        public static void SetText(byte[] file, int offset, string text)
        {
            Encoding.ASCII.GetBytes(text).CopyTo(file, 0x800 + offset);
        }

        // Rows go in pairs: two luma rows, then one row of each chroma channel at half width.
        private static void WriteImage(byte[] file, int offset, int width, int height)
        {
            for (int pair = 0; pair < height / 2; ++pair)
            {
                bool red = pair >= height / 4;
                int at = offset + pair * width * 3;
                for (int x = 0; x < width * 2; ++x)
                    file[at + x] = (byte)(red ? 80 : 100);
                for (int x = 0; x < width / 2; ++x)
                {
                    file[at + width * 2 + x] = 156;
                    file[at + width * 2 + width / 2 + x] = (byte)(red ? 230 : 137);
                }
            }
        }
    }
}
