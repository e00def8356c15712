using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace ZOOMService.SlideImaging
{
    /// <summary>
    /// Compares slide images. A hash alone cannot tell that two images are alike, so each image is
    /// first normalised: scaled to a small square of grey levels, which both comparisons use.
    /// </summary>
    public class CompareClass
    {
        private const int Side = 16;

        /// <summary>
        /// Returns a hash of the image in file, and hands back in p its normalised form, Side * Side
        /// grey levels in memory that the caller keeps.
        /// </summary>
        public static int GetHash(string file, ref IntPtr p)
        {
            byte[] grey = Normalise(file);
            p = Marshal.AllocHGlobal(grey.Length);
            Marshal.Copy(grey, 0, p, grey.Length);
            int hash = 17;
            foreach (byte level in grey)
            {
                hash = unchecked(hash * 31 + level);
            }
            return hash;
        }

        /// <summary>
        /// How alike the normalised image p and the image in file are, in percent: 100 for the
        /// same image.
        /// </summary>
        public static int CompareHashes(IntPtr p, string file)
        {
            byte[] grey = Normalise(file);
            byte[] other = new byte[grey.Length];
            Marshal.Copy(p, other, 0, other.Length);
            long difference = 0;
            for (int i = 0; i < grey.Length; i++)
            {
                difference += Math.Abs(grey[i] - other[i]);
            }
            return (int)(100 - difference * 100 / (grey.Length * 255L));
        }

        /// <summary>
        /// The image read through a stream, so that the code's backslash paths work under Mono.
        /// </summary>
        private static byte[] Normalise(string file)
        {
            byte[] grey = new byte[Side * Side];
            using (FileStream stream = File.OpenRead(file))
            using (Image image = Image.FromStream(stream))
            using (Bitmap small = new Bitmap(image, Side, Side))
            {
                for (int y = 0; y < Side; y++)
                {
                    for (int x = 0; x < Side; x++)
                    {
                        Color colour = small.GetPixel(x, y);
                        grey[y * Side + x] = (byte)((colour.R * 30 + colour.G * 59 + colour.B * 11) / 100);
                    }
                }
            }
            return grey;
        }
    }
}
