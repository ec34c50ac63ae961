/*
 * Colour, pen and text-size helpers for WPF drawing, plus plane geometry on doubles: line
 * equations, segment intersection, vector rotation and arrow outlines built from rotated points.
 * The arrow builders share the static length and angle fields and call RotateVector for every
 * barb. LinesIntersection relies on InRect, which relies on InRange, so segment tests inherit the
 * tolerance of InRange. Clamp and InRange both accept their bounds in either order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace QUANETIX.Controls
{
    internal class CanvasUtils
    {
        public static Color BuildColor(byte r, byte g, byte b, byte a = 255)
        {
            return Color.FromArgb(a, r, g, b);
        }
        /// <summary>
        /// Alpha is a fraction scaled to 0–255 and truncated: a = 0.5 gives (byte)127.5 = 127.
        /// </summary>
        public static Color BuildColor(byte r, byte g, byte b, double a)
        {
            return Color.FromArgb((byte)(a * 255), r, g, b);
        }
        public static Color BuildColor(byte r, byte g, byte b)
        {
            return Color.FromArgb(255, r, g, b);
        }
        public static Color BuildColor(System.Drawing.Color color)
        {
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }


        /// <summary>
        /// Packed as 0xAARRGGBB; each cast keeps the low 8 bits of the shift, so 0x80FF0000 gives
        /// A=0x80, R=0xFF, G=0, B=0.
        /// </summary>
        public static Color BuildColor(UInt32 color)
        {
            byte A = (byte)(color >> 24);
            byte R = (byte)(color >> 16);
            byte G = (byte)(color >> 8);
            byte B = (byte)(color);

            return Color.FromArgb(A, R, G, B);
        }

        public static SolidColorBrush BuildSolidBrush(Color color)
        {
            return new SolidColorBrush(color);
        }

        public static Pen BuildPen(Color color, double thickness = 1.0)
        {
            return new Pen(BuildSolidBrush(color), thickness);
        }

        /// <summary>
        /// Measures text in the font settings of the TextBlock, not its laid-out size; the DPI
        /// scale of the TextBlock sets PixelsPerDip.
        /// </summary>
        public static Size MeasureString(TextBlock textBlock, string? text = null)
        {
            FormattedText formatted = new FormattedText(
                text ?? textBlock.Text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
                    textBlock.FontSize,
                    Brushes.Black,
                    new NumberSubstitution(),
                    VisualTreeHelper.GetDpi(textBlock).PixelsPerDip
                );
            return new Size(formatted.Width, formatted.Height);
        }


        public struct LineEquation
        {
            /*-------------------------
              LINE form:
                       kx*x + ky*y + offset = 0
            --------------------------*/

            public double kx, ky;
            public double offset;

            public LineEquation(double kx, double ky, double offset)
            {
                this.kx = kx;
                this.ky = ky;
                this.offset = offset;
            }

            /// <summary>
            /// Coefficients come from the direction (dx, dy) turned into a normal (dy, -dx). For
            /// p1=(0,0) and p2=(2,2): kx=2, ky=-2, offset=0, which is y = x.
            /// </summary>
            public LineEquation(Point p1, Point p2)
            {
                kx = p2.Y - p1.Y;
                ky = p1.X - p2.X;
                offset = -kx * p1.X - ky * p1.Y;
            }

            /// <summary>
            /// Divides by kx, so a horizontal line (kx = 0) yields an infinite or NaN result; y(x)
            /// does the same for vertical lines.
            /// </summary>
            public double x(double y)
            {
                return -(ky * y + offset) / kx;
            }

            public double y(double x)
            {
                return -(kx * x + offset) / ky;
            }

            /// <summary>
            /// Solves both line equations by elimination. With 2x-2y=0 and -2x-2y+4=0: ya = 8/8 =
            /// 1, then xa = -(-2*1)/2 = 1, giving (1,1).
            /// </summary>
            public Point? Intersection(LineEquation otherline)
            {
                double a = kx;
                double b = ky;
                double d = offset;

                double e = otherline.kx;
                double g = otherline.ky;
                double r = otherline.offset;

                // The denominator is zero for parallel lines, so the division gives infinity and
                // the method returns null.
                double ya = -(d * e - a * r) / (b * e - a * g);
                if (!double.IsInfinity(ya))
                {
                    double xa;
                    // When this line is vertical-free in x (kx near 0) x cannot be solved from it,
                    // so the other line's equation is used.
                    if (Math.Abs(a) < 1e-100)
                    {
                        xa = -(g * ya + r) / e;
                    }
                    else
                    {
                        xa = -(b * ya + d) / a;
                    }
                    if (double.IsInfinity(xa)) return null;

                    return new Point(xa, ya);
                }

                return null;
            }

            /// <summary>
            /// Intersects the infinite lines first, then keeps the point only if it lies inside the
            /// bounding box of both segments, which turns the line test into a segment test.
            /// </summary>
            public static Point? LinesIntersection(Point line1PointA, Point line1PointB, Point line2PointA, Point line2PointB)
            {
                LineEquation line1 = new(line1PointA, line1PointB);
                LineEquation line2 = new(line2PointA, line2PointB);

                var result = line1.Intersection(line2);

                if (!InRect(result, line1PointA, line1PointB)) return null;
                if (!InRect(result, line2PointA, line2PointB)) return null;

                return result;
            }


        }



        /// <summary>
        /// Turns the direction src→dst by angle degrees about src and returns the point at the
        /// given length; NaN keeps the src–dst distance. From (0,0) to (10,0) at 90°: angle1=0,
        /// length=10, result ≈ (0,10).
        /// </summary>
        public static Point RotateVector(double srcX, double srcY, double dstX, double dstY, double angle, double length = double.NaN)
        {
            double a = angle * Math.PI / 180;
            double angle1 = Math.Atan2(dstY - srcY, dstX - srcX);
            if (double.IsNaN(length))
                length = Math.Sqrt(Math.Pow(dstX - srcX, 2) + Math.Pow(dstY - srcY, 2));


            return new Point()
            {
                X = srcX + length * Math.Cos(angle1+ a),
                Y = srcY + length * Math.Sin(angle1+ a),
            };
        }

        /// <summary>
        /// Shared by all arrow builders: barb length in drawing units and barb angle in degrees off
        /// the shaft.
        /// </summary>
        static double ARROW_LENGTH = 10;
        static double ARROW_ANGLE = 15;
        /// <summary>
        /// One open polyline: the shaft src→dst, then out to each barb and back to dst. Barbs are
        /// turned off the dst→src direction, so they trail behind the tip.
        /// </summary>
        public static PointCollection BuildArrow(double srcX, double srcY, double dstX, double dstY)
        {
            PointCollection points = new PointCollection();
            points.Add(new Point(srcX, srcY));
            points.Add(new Point(dstX, dstY));
            points.Add(RotateVector(dstX, dstY, srcX, srcY, ARROW_ANGLE, ARROW_LENGTH));
            points.Add(new Point(dstX, dstY));
            points.Add(RotateVector(dstX, dstY, srcX, srcY, -ARROW_ANGLE, ARROW_LENGTH));
            points.Add(new Point(dstX, dstY));

            return points;
        }

        /// <summary>
        /// Head at dst, shaft drawn once back to src, then a head at src built the same way with
        /// the direction reversed.
        /// </summary>
        public static PointCollection BuildDoubleArrow(double srcX, double srcY, double dstX, double dstY)
        {
            PointCollection points = new PointCollection();
            points.Add(new Point(dstX, dstY));
            points.Add(RotateVector(dstX, dstY, srcX, srcY, ARROW_ANGLE, ARROW_LENGTH));
            points.Add(new Point(dstX, dstY));
            points.Add(RotateVector(dstX, dstY, srcX, srcY, -ARROW_ANGLE, ARROW_LENGTH));
            points.Add(new Point(dstX, dstY));

            points.Add(new Point(srcX, srcY));
            points.Add(RotateVector(srcX, srcY, dstX, dstY, ARROW_ANGLE, ARROW_LENGTH));
            points.Add(new Point(srcX, srcY));
            points.Add(RotateVector(srcX, srcY, dstX, dstY, -ARROW_ANGLE, ARROW_LENGTH));
            points.Add(new Point(srcX, srcY));

            return points;
        }

        /// <summary>
        /// Arrow that meets src from outside: a lead line starts outerLength beyond src on the far
        /// side from dst. From (0,0) to (10,0), it starts at (-30,0), the barbs sit near (-9.7,
        /// ±2.6), and the path ends on dst.
        /// </summary>
        public static PointCollection BuildOuterArrow(double srcX, double srcY, double dstX, double dstY, double outerLength = 30)
        {
            PointCollection points = new PointCollection();
         

            points.Add(RotateVector(srcX, srcY, dstX, dstY, -180, outerLength));

            points.Add(new Point(srcX, srcY));
           
            points.Add(RotateVector(srcX, srcY, dstX, dstY, 180- ARROW_ANGLE, ARROW_LENGTH));
            points.Add(new Point(srcX, srcY));
            points.Add(RotateVector(srcX, srcY, dstX, dstY, 180 + ARROW_ANGLE, ARROW_LENGTH));
            points.Add(new Point(srcX, srcY));

            points.Add(new Point(dstX, dstY));

            return points;
        }


        /// <summary>
        /// If the bounds are reversed the roles swap: Clamp(15, 10, 0) returns 10, and Clamp(5, 10,
        /// 0) returns 5.
        /// </summary>
        public static double Clamp(double value, double min, double max)
        {
            if (min < max)
            {
                if (value < min) return min;
                if (value > max) return max;
            }
            else
            {
                if (value < max) return max;
                if (value > min) return min;
            }
            return value;
        }

        public static bool InRange(double value, double min, double max)
        {
            // The tolerance is 1e-10 times the larger of |max-min| and |max+min|; for min=100,
            // max=200 that is max(1e-8, 3e-8) = 3e-8.
            double eps = Math.Abs(max - min) * 0.0000000001;
            double d = Math.Abs(max + min);
            // When the bounds sum to about zero, a fixed 1e-10 replaces the relative tolerance:
            // for min=-5, max=5 it is 1e-10, not 1e-9.
            if( d < 1e-100)
            {
                eps = 0.0000000001;
            }
            else if( d * 0.0000000001 > eps)
                eps = d * 0.0000000001;

            if (min < max)
            {
                
                return value >= min-eps && value <= max+eps;
            }
            else
            {
             
                return value >= max-eps && value <= min+eps;
            }
        }

        /// <summary>
        /// Corner order does not matter on either axis, because InRange accepts reversed bounds.
        /// </summary>
        public static bool InRect(double x, double y, double left, double top, double right, double bottom)
        {
            return InRange(x, left, right) && InRange(y, top, bottom);
        }

        public static bool InRect(Point? point, Point pointA, Point pointB)
        {
            // A missing point, for example parallel lines in LinesIntersection, counts as outside.
            if (!point.HasValue) return false;
            return InRange(point.HasValue ? point.Value.X : double.PositiveInfinity, pointA.X, pointB.X) &&
                InRange(point.HasValue ? point.Value.Y : double.PositiveInfinity, pointA.Y, pointB.Y);
        }



    }
}
