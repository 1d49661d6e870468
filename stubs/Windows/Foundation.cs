// 代替: Windows ランタイムの Windows.Foundation.Rect (ImageExporter の OcrPipeline が使う分のみ)
using System;

namespace Windows.Foundation {
    /// <summary> 矩形(左上座標と幅・高さ) </summary>
    public struct Rect {
        /// <summary>
        /// A negative width or height is accepted here, unlike the Windows Runtime Rect, whose
        /// constructor throws ArgumentException for it.
        /// </summary>
        public Rect(double x, double y, double width, double height) {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }

        /// <summary> 空の矩形(どの矩形と合わせてもその矩形になる) </summary>
        public static Rect Empty {
            get { return new Rect(double.PositiveInfinity, double.PositiveInfinity, double.NegativeInfinity, double.NegativeInfinity); }
        }

        /// <summary> 指定した矩形を含むように、この矩形を広げる </summary>
        public void Union(Rect rect) {
            if (double.IsNegativeInfinity(rect.Width)) {
                return;
            }
            if (double.IsNegativeInfinity(Width)) {
                this = rect;
                return;
            }
            double left = Math.Min(X, rect.X);
            double top = Math.Min(Y, rect.Y);
            double right = Math.Max(X + Width, rect.X + rect.Width);
            double bottom = Math.Max(Y + Height, rect.Y + rect.Height);
            this = new Rect(left, top, right - left, bottom - top);
        }
    }
}
