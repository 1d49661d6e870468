/*
 * Stores thirteen strings packed back to back in one byte array and hands them out on demand. The
 * static constructor transforms every byte in place, and the runtime runs it before any accessor
 * executes. Each GetStringN decodes its own slice as UTF-8 on first use, stores the result in
 * CachedStrings, and returns that cached copy on later calls.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Resources
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    #pragma warning disable 414, 3021
    internal class StringTable 
    {
        /// <summary>
        /// The slices are contiguous, because each accessor's offset equals the previous offset
        /// plus its length: 0+2=2, 2+2=4, 4+5=9, and so on up to 343+7=350.
        /// </summary>
        internal static byte[] EncodedBytes = {135, 199, 133, 222, 131, 199, 201, 193, 210, 142, 213, 210, 199, 192, 193, 65, 7, 4, 95, 45, 22, 89, 15, 40, 93, 15, 42, 159, 211, 207, 209, 149, 209, 166, 255, 212, 174, 212, 161, 225, 162, 107, 40, 1, 110, 45, 26, 99, 12, 28, 125, 52, 9, 122, 20, 10, 207, 153, 115, 19, 60, 116, 23, 2, 9, 105, 95, 10, 109, 72, 15, 110, 81, 12, 92, 123, 236, 4, 100, 101, 215, 140, 216, 26, 126, 127, 31, 125, 114, 16, 112, 113, 21, 119, 116, 22, 74, 75, 43, 73, 78, 44, 76, 77, 33, 67, 64, 34, 70, 71, 39, 69, 90, 148, 155, 139, 57, 106, 76, 59, 76, 79, 51, 83, 68, 63, 117, 89, 201, 168, 147, 204, 166, 184, 201, 160, 186, 199, 157, 172, 197, 166, 131, 192, 189, 129, 221, 179, 165, 220, 189, 164, 209, 177, 187, 210, 182, 181, 210, 169, 160, 237, 132, 142, 235, 161, 150, 235, 155, 129, 227, 129, 135, 226, 137, 157, 242, 177, 134, 252, 147, 135, 248, 160, 159, 240, 145, 182, 243, 144, 174, 240, 224, 240, 139, 232, 247, 140, 238, 230, 129, 227, 226, 107, 133, 231, 228, 72, 22, 91, 144, 209, 254, 151, 214, 227, 148, 229, 247, 148, 219, 224, 145, 253, 221, 168, 200, 201, 173, 207, 204, 174, 194, 195, 163, 193, 198, 164, 196, 197, 21, 24, 10, 177, 249, 252, 186, 195, 194, 176, 209, 250, 25, 4, 188, 253, 42, 67, 2, 55, 77, 45, 62, 75, 46, 36, 69, 15, 60, 68, 37, 60, 89, 57, 51, 90, 62, 61, 90, 33, 24, 85, 60, 54, 83, 25, 46, 83, 19, 9, 107, 9, 15, 192, 223, 107, 42, 26, 102, 59, 16, 100, 5, 43, 114, 51, 24, 113, 52, 1, 127, 28, 53, 118, 23, 43, 115, 29, 15, 118, 107, 114, 11, 107, 101, 12, 108, 111, 232, 166, 178, 179, 169, 181, 222, 212, 191, 169, 170, 182, 172, 197, 207, 184, 160, 161, 191, 163, 204, 197};
        /// <summary>
        /// There is one slot for each index 0 to 12 used by the accessors, so any new accessor
        /// needs a larger array.
        /// </summary>
        internal static string[] CachedStrings = new string[13];

        static StringTable() {
            // Each byte is XORed with its index XORed with 170, and the byte cast keeps only the
            // low 8 bits. For example, index 300 gives 300^170=390, which becomes 134, the same as
            // 44^170. A second pass would undo the transform, so it has to run only once, as the
            // static constructor does.
            for (int z = 0; z < EncodedBytes.Length; z++) EncodedBytes[z] ^= (byte)(z ^ 170);
        }
        private static string Decode(int index, int offset, int length)
        {
            // The length counts bytes rather than characters, so a slice holding multi-byte UTF-8
            // yields fewer characters than its length.
            var text = Encoding.UTF8.GetString(EncodedBytes, offset, length);
            CachedStrings[index] = text;
            return text;
        }
        // Used creation of cache to improve performance:
        public static string GetString0()
        {
            // The null check is the only cache test, so each slot is decoded once and never
            // refreshed after that.
            return CachedStrings[0] ?? Decode(0, 0, 2);
        }
        public static string GetString1() 
        {
            return CachedStrings[1] ?? Decode(1, 2, 2);
        }
        public static string GetString2() 
        {
            return CachedStrings[2] ?? Decode(2, 4, 5);
        }
        public static string GetString3() 
        {
            return CachedStrings[3] ?? Decode(3, 9, 6);
        }
        public static string GetString4() 
        {
            return CachedStrings[4] ?? Decode(4, 15, 12);
        }
        public static string GetString5() 
        {
            return CachedStrings[5] ?? Decode(5, 27, 4);
        }
        public static string GetString6() 
        {
            return CachedStrings[6] ?? Decode(6, 31, 27);
        }
		public static string GetString7()
		{
			return CachedStrings[7] ?? Decode(7, 58, 19);
		}
		public static string GetString8()
		{
			return CachedStrings[8] ?? Decode(8, 77, 127);
		}
		public static string GetString9()
		{
			return CachedStrings[9] ?? Decode(9, 204, 125);
		}
		public static string GetString10()
		{
			return CachedStrings[10] ?? Decode(10, 329, 7);
		}
		public static string GetString11()
		{
			return CachedStrings[11] ?? Decode(11, 336, 7);
		}
		public static string GetString12()
		{
			return CachedStrings[12] ?? Decode(12, 343, 7);
		}
	}
	#pragma warning restore 414, 3021
}
