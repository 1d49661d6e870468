/*
 * A serializable record for one recognized word or line, holding its text, integer centre, size
 * and tilt angle in degrees.
 */
using System.Runtime.Serialization;

namespace Exporting {
    [DataContract]
    public class WordResult {
        string words;
        int centerX;
        int centerY;
        int width;
        int height;
        double angle;
        /// <summary>
        /// Order and Name fix the JSON keys and their order as Words, CenterX, CenterY, Width,
        /// Height, Angle, independent of the backing field names.
        /// </summary>
        [DataMember(Order = 1, Name = "Words")]
        public string Words { get { return words; } set { words = value; } }
        [DataMember(Order = 2, Name = "CenterX")]
        public int CenterX { get { return centerX; } set { centerX = value; } }
        [DataMember(Order = 3, Name = "CenterY")]
        public int CenterY { get { return centerY; } set { centerY = value; } }
        [DataMember(Order = 4, Name = "Width")]
        public int Width { get { return width; } set { width = value; } }
        [DataMember(Order = 5, Name = "Height")]
        public int Height { get { return height; } set { height = value; } }
        [DataMember(Order = 6, Name = "Angle")]
        public double Angle { get { return angle; } set { angle = value; } }
    }
}
