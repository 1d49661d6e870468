/*
 * A mutable 2D point with vector helpers, which the pipeline uses to rotate box corners about the
 * image centre and to measure the resulting tilt. Subtract, Dot, Cross and Length treat the point
 * as a vector, and Rotate and AngleBetween build on them.
 */
using System;

namespace Exporting {
    class Point2D {
        public double X;
        public double Y;
        public Point2D(double x, double y) {
            X = x;
            Y = y;
        }

        // 差を取ります
        public Point2D Subtract(Point2D other) {
            return new Point2D(X - other.X, Y - other.Y);
        }
        // 長さを計算します
        public double Length() {
            return Math.Sqrt(X * X + Y * Y);
        }

        // 内積を計算します
        public double Dot(Point2D other) {
            return X * other.X + Y * other.Y;
        }
        // 外積を計算します
        public double Cross(Point2D other) {
            return X * other.Y - Y * other.X;
        }
        // 指定した点中心的に指定した角度で回転させるメソッド 
        public static Point2D Rotate(Point2D center, Point2D point, double angle) {
            //回転行列 
            //[cosθ  -sinθ] 
            //[sinθ   cosθ] 
            double v1 = (point.X - center.X) * Math.Sin(angle);
            double v2 = (point.X - center.X) * Math.Cos(angle);
            double v3 = (center.Y - point.Y) * Math.Sin(angle);
            double v4 = (center.Y - point.Y) * Math.Cos(angle);
            // Expanded with d = point - center, this gives kx = cx + dx cos + dy sin and ky = cy -
            // dx sin + dy cos; for example, centre (0,0), point (1,0) and angle pi/2 give (0,-1).
            double kx = center.X + (v2 - v3);
            double ky = center.Y - (v1 + v4);
            return new Point2D(kx, ky);
        }
        // 余弦定理を利用してベクトルの角度を計算するメソッド 
        public static double AngleBetween(Point2D first, Point2D origin, Point2D second) {
            //点originを、ベクトル基底の原点として再定義 
            var s = origin.Subtract(first);
            var t = origin.Subtract(second);
            //丸め誤差で±1を超えた余弦は±1に収める
            double r = Math.Acos(Math.Max(-1.0, Math.Min(1.0,
                        s.Dot(t)
                        / (s.Length() * t.Length())
                ))) * 180.0 / Math.PI;
            //符号判定 
            if (s.Cross(t) > 0) {
                return r;
            } else {
                return -r;
            }
        }
    }
}
