/*
 * Models a four-cornered region on a canvas and the short corner marks used to draw it. Corners
 * come from a comma-separated string, from margins, from two external point types, or from
 * fractional coordinates scaled to a canvas, and are kept in four private fields. Mirror rewrites
 * those corners in place. The eight mark lines are built together by CalculateLines the first time
 * any mark getter is read, and are reused after that. Equality compares the corners pairwise
 * through the == operator, which both Equals and != route through.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Shapes;

namespace SolnoDor.UserControls.Geometry
{
	[TypeConverterAttribute(typeof(QuadrilateralConverter))]
	public class Quadrilateral
	{
		/// <summary>
		/// Expects at least four integers in the order left,top,right,bottom, so "10,20,110,220"
		/// gives corners (10,20), (110,20), (10,220) and (110,220). Fewer than four parts throw an
		/// index error, a non-integer part makes Int32.Parse throw, and any parts after the fourth
		/// are ignored.
		/// </summary>
		public Quadrilateral(String points)
		{
			String[] pairs = points.Split(',');
			mUpperLeft = new Point(Int32.Parse(pairs[0]), Int32.Parse(pairs[1]));
			mUpperRight = new Point(Int32.Parse(pairs[2]), Int32.Parse(pairs[1]));
			mLowerLeft = new Point(Int32.Parse(pairs[0]), Int32.Parse(pairs[3]));
			mLowerRight = new Point(Int32.Parse(pairs[2]), Int32.Parse(pairs[3]));
		}

		/// <summary>
		/// Builds an axis-aligned rectangle. The arguments are ordered top, bottom, left, right,
		/// which differs from the left,top,right,bottom order of the string form.
		/// </summary>
		public Quadrilateral(int top, int bottom, int left, int right)
		{
			Log.Verbose("Creating new default quadrilateral with margins: top={0}, bottom={1}, left={2}, right={3}", top, bottom, left, right).Write();

			mUpperLeft = new Point(left, top);
			mUpperRight = new Point(right, top);
			mLowerLeft = new Point(left, bottom);
			mLowerRight = new Point(right, bottom);
		}

		public Quadrilateral(Point upperLeft, Point upperRight, Point lowerLeft, Point lowerRight)
		{
			mUpperLeft = upperLeft;
			mUpperRight = upperRight;
			mLowerLeft = lowerLeft;
			mLowerRight = lowerRight;
		}

		public Quadrilateral(System.Windows.Point upperLeft, System.Windows.Point upperRight, System.Windows.Point lowerLeft,
			System.Windows.Point lowerRight)
		{
			// Each corner goes through the matching Point constructor, so both external point
			// types end up in the same representation.
			mUpperLeft = new Point(upperLeft);
			mUpperRight = new Point(upperRight);
			mLowerLeft = new Point(lowerLeft);
			mLowerRight = new Point(lowerRight);
		}

		public Quadrilateral(Windows.Foundation.Point upperLeft, Windows.Foundation.Point upperRight,
			Windows.Foundation.Point lowerLeft, Windows.Foundation.Point lowerRight)
		{
			mUpperLeft = new Point(upperLeft);
			mUpperRight = new Point(upperRight);
			mLowerLeft = new Point(lowerLeft);
			mLowerRight = new Point(lowerRight);
		}

		/// <summary>
		/// The clone holds the same Point instances as the original. It starts with no cached lines
		/// of its own.
		/// </summary>
		public Quadrilateral Clone()
		{
			return new Quadrilateral(mUpperLeft, mUpperRight, mLowerLeft, mLowerRight);
		}

		/// <summary>
		/// True only when the corners equal exactly the rectangle that the margin constructor would
		/// build from the same four arguments.
		/// </summary>
		public bool matchesMargins(int top, int bottom, int left, int right)
		{
			return mUpperLeft.X == left && mUpperLeft.Y == top &&
					mUpperRight.X == right && mUpperRight.Y == top &&
					mLowerLeft.X == left && mLowerLeft.Y == bottom &&
					mLowerRight.X == right && mLowerRight.Y == bottom;
		}

		public static bool operator ==(Quadrilateral q1, Quadrilateral q2)
		{
			// Two references to the same object, including two nulls, count as equal.
			if (Object.ReferenceEquals(q1, q2))
			{
				return true;
			}

			// Casting to object keeps this null test from calling this operator again and
			// recursing.
			if (((object)q1 == null) || ((object)q2 == null))
			{
				return false;
			}

			return (q1.UpperLeft == q2.UpperLeft &&
					q1.UpperRight == q2.UpperRight &&
					q1.LowerLeft == q2.LowerLeft &&
					q1.LowerRight == q2.LowerRight);
		}

		public static bool operator !=(Quadrilateral q1, Quadrilateral q2)
		{
			return !(q1 == q2);
		}

		public override bool Equals(object obj)
		{
			// Null and objects of any other type fail the is test. Everything else defers to the
			// == operator.
			if (!(obj is Quadrilateral))
			{
				return false;
			}
			return this == ((Quadrilateral)obj);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public void Mirror(int canvasWidth, int canvasHeight)
		{
			Point newUpperLeft = null, newUpperRight = null, newLowerLeft = null, newLowerRight = null;

			// All four corners are passed through MirrorY with the canvas height before any field
			// is overwritten, so each mirror is taken from the old corners.
			newUpperLeft = mUpperLeft.MirrorY(canvasHeight);
			newUpperRight = mUpperRight.MirrorY(canvasHeight);
			newLowerLeft = mLowerLeft.MirrorY(canvasHeight);
			newLowerRight = mLowerRight.MirrorY(canvasHeight);

			// The upper and lower pairs are exchanged: the fields named upper receive the mirrored
			// lower corners, and the reverse. Left and right stay on their sides.
			mUpperLeft = newLowerLeft;
			mUpperRight = newLowerRight;
			mLowerLeft = newUpperLeft;
			mLowerRight = newUpperRight;

		}

		/// <summary>
		/// Builds all eight marks in one pass. Each mark starts at a corner and runs along one
		/// adjacent edge for kLineLengthPerc of that edge. kMax starts at 400 and drops to the
		/// smallest Norm of the four quarter-edge vectors, so every vector is clamped with the same
		/// limit.
		/// </summary>
		private void CalculateLines()
		{
			Point UpperLeftToRight = (mUpperRight - mUpperLeft) * kLineLengthPerc;
			Point UpperLeftToLower = (mLowerLeft - mUpperLeft) * kLineLengthPerc;
			Point LowerLeftToRight = (mLowerRight - mLowerLeft) * kLineLengthPerc;
			Point UpperRightToLower = (mLowerRight - mUpperRight) * kLineLengthPerc;
			float kMax = 400f;
			kMax = Math.Min(kMax, UpperLeftToRight.Norm());
			kMax = Math.Min(kMax, UpperLeftToLower.Norm());
			kMax = Math.Min(kMax, LowerLeftToRight.Norm());
			kMax = Math.Min(kMax, UpperRightToLower.Norm());
			UpperLeftToRight = UpperLeftToRight.Clamp(kMax);
			UpperLeftToLower = UpperLeftToLower.Clamp(kMax);
			UpperRightToLower = UpperRightToLower.Clamp(kMax);
			LowerLeftToRight = LowerLeftToRight.Clamp(kMax);
			Point p0 = mUpperLeft + UpperLeftToRight;
			mULeftToRight = new System.Windows.Shapes.Line();
			mULeftToRight.X1 = mUpperLeft.X;
			mULeftToRight.Y1 = mUpperLeft.Y;
			mULeftToRight.X2 = p0.X;
			mULeftToRight.Y2 = p0.Y;
			Point p1 = mUpperLeft + UpperLeftToLower;
			mULeftToDown = new System.Windows.Shapes.Line();
			mULeftToDown.X1 = mUpperLeft.X;
			mULeftToDown.Y1 = mUpperLeft.Y;
			mULeftToDown.X2 = p1.X;
			mULeftToDown.Y2 = p1.Y;
			// A mark from the far end of an edge subtracts that edge's vector, so it points back
			// toward the start corner. For example, upper corners (0,0) and (800,0) give the
			// vector (200,0) before clamping, so the upper-left mark ends at (200,0) and the
			// upper-right mark ends at (600,0).
			Point p5 = mUpperRight - UpperLeftToRight;
			mURightToLeft = new System.Windows.Shapes.Line();
			mURightToLeft.X1 = mUpperRight.X;
			mURightToLeft.Y1 = mUpperRight.Y;
			mURightToLeft.X2 = p5.X;
			mURightToLeft.Y2 = p5.Y;
			Point p6 = mUpperRight + UpperRightToLower;
			mURightToDown = new System.Windows.Shapes.Line();
			mURightToDown.X1 = mUpperRight.X;
			mURightToDown.Y1 = mUpperRight.Y;
			mURightToDown.X2 = p6.X;
			mURightToDown.Y2 = p6.Y;
			Point p2 = mLowerLeft - UpperLeftToLower;
			mLLeftToUp = new System.Windows.Shapes.Line();
			mLLeftToUp.X1 = mLowerLeft.X;
			mLLeftToUp.Y1 = mLowerLeft.Y;
			mLLeftToUp.X2 = p2.X;
			mLLeftToUp.Y2 = p2.Y;
			Point p3 = mLowerLeft + LowerLeftToRight;
			mLLeftToRight = new System.Windows.Shapes.Line();
			mLLeftToRight.X1 = mLowerLeft.X;
			mLLeftToRight.Y1 = mLowerLeft.Y;
			mLLeftToRight.X2 = p3.X;
			mLLeftToRight.Y2 = p3.Y;
			Point p7 = mLowerRight - UpperRightToLower;
			mLRightToUp = new System.Windows.Shapes.Line();
			mLRightToUp.X1 = mLowerRight.X;
			mLRightToUp.Y1 = mLowerRight.Y;
			mLRightToUp.X2 = p7.X;
			mLRightToUp.Y2 = p7.Y;
			Point p4 = mLowerRight - LowerLeftToRight;
			mLRightToLeft = new System.Windows.Shapes.Line();
			mLRightToLeft.X1 = mLowerRight.X;
			mLRightToLeft.Y1 = mLowerRight.Y;
			mLRightToLeft.X2 = p4.X;
			mLRightToLeft.Y2 = p4.Y;

		}

		public Point UpperLeft
		{
			get
			{
				return mUpperLeft;
			}
		}

		public Point UpperRight
		{
			get
			{
				return mUpperRight;
			}
		}

		public Point LowerLeft
		{
			get
			{
				return mLowerLeft;
			}
		}

		public Point LowerRight
		{
			get
			{
				return mLowerRight;
			}
		}

		public System.Windows.Shapes.Line UpperLeftToUpperRightLine
		{
			get
			{
				// When this field is null, all eight marks are rebuilt, so the first getter read
				// also fills the cache for the other seven.
				if (mULeftToRight == null)
				{
					CalculateLines();
				}

				return mULeftToRight;
			}
		}

		public System.Windows.Shapes.Line UpperLeftToLowerLeftLine
		{
			get
			{
				if (mULeftToDown == null)
				{
					CalculateLines();
				}
				return mULeftToDown;
			}
		}

		public System.Windows.Shapes.Line UpperRightToUpperLeftLine
		{
			get
			{
				if (mURightToLeft == null)
				{
					CalculateLines();
				}
				return mURightToLeft;
			}
		}

		public System.Windows.Shapes.Line UpperRightToLowerRightLine
		{
			get
			{
				if (mURightToDown == null)
				{
					CalculateLines();
				}
				return mURightToDown;
			}
		}

		public System.Windows.Shapes.Line LowerRightToUpperRightLine
		{
			get
			{
				if (mLRightToUp == null)
				{
					CalculateLines();
				}
				return mLRightToUp;
			}
		}

		public System.Windows.Shapes.Line LowerRightToLowerLeftLine
		{
			get
			{
				if (mLRightToLeft == null)
				{
					CalculateLines();
				}
				return mLRightToLeft;
			}
		}

		public System.Windows.Shapes.Line LowerLeftToLowerRightLine
		{
			get
			{
				if (mLLeftToRight == null)
				{
					CalculateLines();
				}
				return mLLeftToRight;
			}
		}

		public System.Windows.Shapes.Line LowerLeftToUpperLeftLine
		{
			get
			{
				if (mLLeftToUp == null)
				{
					CalculateLines();
				}
				return mLLeftToUp;
			}
		}

		public static Quadrilateral FromPointsAndCanvasSize(Point uleft, Point uright, Point lleft, Point lright, int canvasWidth, int canvasHeight)
		{
			// Input values are treated as fractions with their axes swapped. The output X is input
			// Y times canvasWidth, and the output Y is input X times canvasHeight. So (0.25, 0.5)
			// on an 800 by 600 canvas becomes (400, 150).
			return new Quadrilateral(new Point(uleft.Y * canvasWidth, uleft.X * canvasHeight),
				new Point(uright.Y * canvasWidth, uright.X * canvasHeight),
				new Point(lleft.Y * canvasWidth, lleft.X * canvasHeight),
				new Point(lright.Y * canvasWidth, lright.X * canvasHeight));
		}

		/// <summary>
		/// Fraction of each edge that a corner mark covers before the kMax limit is applied.
		/// </summary>
		private const float kLineLengthPerc = 0.25f;
		private Point mUpperLeft;
		private Point mUpperRight;
		private Point mLowerLeft;
		private Point mLowerRight;

		private System.Windows.Shapes.Line mULeftToRight;
		private System.Windows.Shapes.Line mULeftToDown;
		private System.Windows.Shapes.Line mURightToLeft;
		private System.Windows.Shapes.Line mURightToDown;
		private System.Windows.Shapes.Line mLLeftToUp;
		private System.Windows.Shapes.Line mLLeftToRight;
		private System.Windows.Shapes.Line mLRightToUp;
		private System.Windows.Shapes.Line mLRightToLeft;
	}
}
