/*
 * Supplies fixed strings from a byte table that the static constructor transforms in place once,
 * before any TextN call can run. Each TextN method names a fixed offset and byte count in the
 * table. It decodes that slice as UTF-8 on first use and keeps the result in stringCache at its
 * own index, so later calls return the cached string. The slices are contiguous: each offset is
 * the previous offset plus its count, so Text1 starts at 4 after Text0's 4 bytes and Text19 ends
 * at 152.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Strings
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class Messages
    {
        internal static byte[] stringData;
        internal static string[] stringCache;
        /// <summary>
        /// No lock is taken, so two threads racing on the same index may both decode it, each
        /// storing an equal string.
        /// </summary>
        private static string GetText(int index, int offset, int count)
        {
            string s = System.Text.Encoding.UTF8.GetString(stringData, offset, count);
            stringCache[index] = s;
            return s;
        }
        /// <summary>
        /// ?? returns the cached string once its slot is non-null; the index passed to GetText must
        /// match the slot read here, or the cache never fills.
        /// </summary>
        public static string Text0() => stringCache[0] ?? GetText(0, 0, 4);
        public static string Text1() => stringCache[1] ?? GetText(1, 4, 5);
        public static string Text2() => stringCache[2] ?? GetText(2, 9, 4);
        public static string Text3() => stringCache[3] ?? GetText(3, 13, 3);
        public static string Text4() => stringCache[4] ?? GetText(4, 16, 5);
        public static string Text5() => stringCache[5] ?? GetText(5, 21, 3);
        public static string Text6() => stringCache[6] ?? GetText(6, 24, 4);
        public static string Text7() => stringCache[7] ?? GetText(7, 28, 6);
        public static string Text8() => stringCache[8] ?? GetText(8, 34, 6);
        public static string Text9() => stringCache[9] ?? GetText(9, 40, 7);
        public static string Text10() => stringCache[10] ?? GetText(10, 47, 4);
        public static string Text11() => stringCache[11] ?? GetText(11, 51, 5);
        public static string Text12() => stringCache[12] ?? GetText(12, 56, 5);
        public static string Text13() => stringCache[13] ?? GetText(13, 61, 5);
        public static string Text14() => stringCache[14] ?? GetText(14, 66, 16);
        public static string Text15() => stringCache[15] ?? GetText(15, 82, 15);
        public static string Text16() => stringCache[16] ?? GetText(16, 97, 15);
        public static string Text17() => stringCache[17] ?? GetText(17, 112, 17);
        public static string Text18() => stringCache[18] ?? GetText(18, 129, 15);
        public static string Text19() => stringCache[19] ?? GetText(19, 144, 8);
        static Messages()
        {
            stringCache = new string[20];
            stringData = new byte[]{216,206,201,205,217,221,197,217,199,142,194,192,212,138,213,215,255,250,246,136,141,246,232,251,247,242,254,137,245,248,240,240,185,178,203,198,202,202,181,190,193,204,196,196,183,181,188,201,160,172,189,212,164,174,169,184,195,169,162,164,179,223,174,166,218,206,171,136,128,155,190,136,131,135,137,143,129,162,150,151,149,137,187,150,142,150,153,153,166,156,179,157,159,135,185,134,173,143,167,138,161,191,181,153,173,128,172,168,182,138,183,162,159,182,168,173,167,157,189,175,177,188,180,180,147,165,166,186,88,98,70,95,79,67,69,73,99,81,71,84,75,66,74,81,75,78,93,74,74,86,83,83};
            // Each byte is XORed with its own index and 170, and the cast keeps the low 8 bits;
            // for instance, a stored 0xAB at index 1 becomes 0xAB ^ 0x01 ^ 0xAA = 0x00.
            for (int i = 0; i < stringData.Length; i++) stringData[i] = (byte)(stringData[i] ^ i ^ 170);
        }
    }
}
