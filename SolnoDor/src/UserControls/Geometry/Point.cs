/*
 * Represents an immutable 2D point with float coordinates. It supports vector arithmetic, length,
 * normalization, clamping, mirroring against a maximum dimension, and distance. Coordinates are
 * set only in constructors, and every operation returns a new Point. This lets the length be
 * computed once and cached.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SolnoDor.UserControls.Geometry {
    public class Point {
        private float mX = 0;
        private float mY = 0;
        /// <summary>
        /// A negative value marks the length as not yet computed. A real length is never negative,
        /// so -1 is a safe sentinel.
        /// </summary>
        private float mNorm = -1;
        
        public Point() {
            mX = 0;
            mY = 0;
        }
        
        public Point(float x, float y) {
            mX = x;
            mY = y;
        }

        /// <summary>
        /// Both platform point types store doubles, so coordinates are narrowed to float and may
        /// lose precision.
        /// </summary>
        public Point(System.Windows.Point src) {
            mX = (float)src.X;
            mY = (float)src.Y;
        }

        public Point(Windows.Foundation.Point src) {
            mX = (float)src.X;
            mY = (float)src.Y;
        }

        public static Point operator +(Point me, Point other) {
            float x = me.mX + other.mX;
            float y = me.mY + other.mY;
            return new Point(x, y);
        }

        /// <summary>
        /// Operator to substract one Point object from another.
        /// </summary>
        /// <param name="me">Point that's substracted from.</param>
        /// <param name="other">Point to substract.</param>
        public static Point operator -(Point me, Point other) {
            float x = me.mX - other.mX;
            float y = me.mY - other.mY;
            return new Point(x, y);
        }
        
        /// <summary>
        /// Only point-times-scalar is defined; writing the factor first does not compile.
        /// </summary>
        public static Point operator *(Point me, float factor) {
            return new Point(me.mX * factor, me.mY * factor);
        }

        /// <summary>
        /// Unary operator for changing point sign.
        /// </summary>
        /// <param name="p">Point.</param>
        static public Point operator - (Point p) {
            return new Point(-p.mX, -p.mY);
        }

        /// <summary>
        /// Equality operator.
        /// </summary>
        /// <param name="p1">First point.</param>
        /// <param name="p2">Second point.</param>
        public static bool operator ==(Point p1, Point p2) {
            // Both operands must be non-null, since reading X on a null operand throws
            // NullReferenceException. Coordinates are compared exactly, so results of different
            // float arithmetic can differ in the last bit and compare unequal.
            return p1.X == p2.X && p1.Y == p2.Y;
        }

        /// <summary>
        /// Inequality operator.
        /// </summary>
        /// <param name="p1">First point.</param>
        /// <param name="p2">Second point.</param>
        public static bool operator !=(Point p1, Point p2) {
            return !(p1 == p2);
        }

        public override bool Equals(Object obj) {
            return !(obj is Point) ? false : (this == (Point)obj);
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }

        public float Norm()  {
            // The cache stays valid because mX and mY never change after construction.
            if (mNorm < 0) {
                mNorm = (float)Math.Sqrt(mX * mX + mY * mY);
            }
            return mNorm;
        }

        public Point Normalize() {
            float norm = Norm();
            // For (0, 0) the norm is 0, and 0/0 gives NaN for both coordinates.
            return new Point(mX / norm, mY / norm);
        }
        
        public Point Normalize(float length) {
            float norm = Norm();
            // For (3, 4) and length 10, the norm is 5 and the result is (6, 8).
            return new Point(mX * length / norm, mY * length / norm);
        }

        public Point Clamp(float length) {
            float norm = Norm();
            // For (3, 4), a length of 2 gives (1.2, 1.6), while a length of 10 returns a copy of
            // (3, 4). A zero point is copied, not normalized, so it avoids the NaN from Normalize.
            if (norm > length) {
                return Normalize(length);
            }
            return new Point(mX, mY);
            }

        /// <summary>
        /// With maxXDimension 100, (30, 40) becomes (70, 40); a point outside 0 to 100 maps to the
        /// other side, for example x 120 becomes -20.
        /// </summary>
        public Point MirrorX(float maxXDimension) {
            return new Point(maxXDimension - mX, mY);
        }

        public Point MirrorY(float maxYDimension) {
            return new Point(mX, maxYDimension - mY);
        }

        public Point MirrorXY(float maxXDimension, float maxYDimension) {
            return new Point(maxXDimension - mX, maxYDimension - mY);
        }

        public Point Clone() {
            return new Point(mX, mY);
        }

        public float Distance(Point other) {
            float x = mX - other.mX;
            float y = mY - other.mY;
            return (float)(Math.Sqrt(x * x + y * y));
        }

        public void Log() {
            SolnoDor.Log.Debug("Point ({0}, {1})", mX, mY).Write();
        }

        public float X {
            get { return mX; }
        }

        public float Y {
            get { return mY; }
        }
    }
}
