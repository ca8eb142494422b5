/*
 * Builds, measures and draws a tree of math-expression nodes on a Windows Phone Canvas. Measure
 * runs top-down: each node gives its children their font sizes, measures them, then sets its own
 * Size and Origin, where Origin.Y is the line its children line up on. Most node types then call
 * MeasureExponent and MeasurePadding last; FuncMathLayoutNode skips MeasureExponent and places its
 * own exponent. Render runs after the parent has set Position: it places children at Position plus
 * Origin plus an offset and adds the TextBlocks and shapes that Measure built. SetHighlight passes
 * a brush and weight down the same tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Phone.Controls;


namespace PPWPMath
{
	/// <summary>
	/// Base node; Measure must run before Render, since Render reads the Size, Origin and visuals
	/// that Measure leaves behind.
	/// </summary>
	public abstract class MathLayoutNode
	{
		public abstract void Measure();

		/// <summary>
		/// Top-left corner of the node's box on the canvas, set by the parent (or caller) before
		/// Render.
		/// </summary>
		public Point Position { get; set; }

		/// <summary>
		/// Offset from Position to the node's content; parents align children by subtracting each
		/// child's Origin.Y, so all children share one horizontal line.
		/// </summary>
		public Point Origin { get; set; }

		public Size Size { get; set; }

		/// <summary>
		/// Read as a thickness: Left and Top are X and Y, but Rect.Right and Rect.Bottom are
		/// X+Width and Y+Height, so the default adds 0.5 before and 1.0 after on each axis.
		/// </summary>
		public Rect Padding {
			set { padding = value; }
			get { return padding; }
		}

		private Rect padding = new Rect (0.5, 0.5, 0.5, 0.5);

		public double FontSize {
			set { fontSize = value; }
			get { return fontSize; }
		}

		private double fontSize = 30;

		public FontWeight FontWeight {
			set { fontWeight = value; }
			get { return fontWeight; }
		}

		private FontWeight fontWeight = FontWeights.Thin;

		public Brush Foreground {
			set { foreground = value; }
			get { return foreground; }
		}

		/// <summary>
		/// Taken from MathLayouter.Foreground when the node is constructed, so later changes to
		/// that value don't reach existing nodes.
		/// </summary>
		private Brush foreground = MathLayouter.Foreground;

		/// <summary>
		/// A null highlight keeps the current brush, but the weight is always replaced; the new
		/// weight reaches text only at the next Measure.
		/// </summary>
		public virtual void SetHighlight (Brush highlight, FontWeight weight)
		{
			Foreground = (highlight != null ? highlight : Foreground);
			FontWeight = weight;
		}

		/// <summary>
		/// Runs after MeasureExponent; with the default padding, a 40×30 box grows to 41.5×31.5 and
		/// its Origin moves by (0.5, 0.5). Nothing changes when MathLayouter.IsValid rejects the
		/// padding.
		/// </summary>
		protected virtual void MeasurePadding ()
		{
			if (!MathLayouter.IsValid (Padding))
				return;

			Origin = new Point (Origin.X + Padding.Left, Origin.Y + Padding.Top);
			Size = new Size (Size.Width + Padding.Left + Padding.Right, Size.Height + Padding.Top + Padding.Bottom);
		}

		/// <summary>
		/// Draws nothing here; subclasses add their visuals and then their children.
		/// </summary>
		public virtual void Render (Canvas canvas)
		{
		}
	}


	/// <summary>
	/// Adds an optional superscript at the box's top-right corner, shifting the base content down
	/// and widening the box to make room.
	/// </summary>
	public abstract class ExponentMathLayoutNode : MathLayoutNode
	{
		public MathLayoutNode Exponent { set; get; }

		/// <summary>
		/// Right-aligns the exponent against the full box width and puts it at the box's top edge,
		/// so Size must already include the exponent width.
		/// </summary>
		public Point ExponentOffset {
			get {
				return new Point (Size.Width - Exponent.Size.Width, 0);
			}
		}

		/// <summary>
		/// Height added above the base content for the exponent; offsets of stacked nodes add it to
		/// keep their parts below the exponent.
		/// </summary>
		protected double ExponentMargin { set; get; }

		/// <summary>
		/// With no Exponent, ExponentMargin is 0, also when an earlier Measure had an exponent.
		/// </summary>
		protected void MeasureExponent ()
		{
			if (Exponent == null) {
				ExponentMargin = 0;
				return;
			}

			Exponent.FontWeight = FontWeight;
			Exponent.FontSize = FontSize * 3 / 4;
			Exponent.Measure ();

			// Example: base height 40 and exponent height 30 give max(10, 15) = 15, so the
			// exponent overlaps the top 15 units of the base; the exponent is never raised by less
			// than half its own height.
			ExponentMargin = Math.Max (Exponent.Size.Height - Size.Height / 2, Exponent.Size.Height / 2);

			// Must run after the subclass has set Size and Origin, since it adjusts both in place.
			Origin = new Point (Origin.X, Origin.Y + ExponentMargin);
			Size = new Size (Size.Width + Exponent.Size.Width, Size.Height + ExponentMargin);
		}

		protected void RenderExponent (Canvas canvas)
		{
			base.Render (canvas);

			if (Exponent == null)
				return;

			// The exponent's Position is the node's box corner, not Position plus Origin, so
			// padding does not shift it.
			Exponent.Position = new Point (Position.X + ExponentOffset.X, Position.Y + ExponentOffset.Y);
			Exponent.Render (canvas);
		}

		/// <summary>
		/// Spreads the highlight to the exponent so a superscript matches its base.
		/// </summary>
		public override void SetHighlight (Brush highlight, FontWeight weight)
		{
			base.SetHighlight (highlight, weight);

			if (Exponent == null)
				return;

			Exponent.SetHighlight (highlight, weight);
		}
	}


	/// <summary>
	/// Leaf holding text; its Origin.Y is the top of the text.
	/// </summary>
	public class ConstMathLayoutNode : ExponentMathLayoutNode
	{
		public string Constant { set; get; }

		private TextBlock Text { set; get; }

		public override void Measure ()
		{
			// A new TextBlock per Measure, so font size and weight changes take effect only when
			// the node is measured again.
			Text = new TextBlock ();
			Text.Text = Constant;
			Text.FontSize = FontSize;
			Text.FontWeight = FontWeight;

			Origin = new Point (0, 0);
			// The size is read from the TextBlock's ActualWidth and ActualHeight before it is
			// added to any canvas.
			Size = new Size (Text.ActualWidth, Text.ActualHeight);

			MeasureExponent ();

			MeasurePadding ();
		}

		public override void Render (Canvas canvas)
		{
			base.Render (canvas);

			// Foreground is applied here rather than in Measure, so a changed brush shows without
			// re-measuring.
			Text.Foreground = Foreground;
			Canvas.SetLeft (Text, Position.X + Origin.X);
			Canvas.SetTop (Text, Position.Y + Origin.Y);
			canvas.Children.Add (Text);

			RenderExponent (canvas);
		}
	}


	/// <summary>
	/// Lays out Left, the operator and Right in a row, each gap being Margin wide; Left, Right and
	/// Op must all be set.
	/// </summary>
	public class BinaryMathLayoutNode : ExponentMathLayoutNode
	{
		public MathLayoutNode Left { set; get; }

		public Point LeftOffset {
			get {
				return new Point (0, -Left.Origin.Y);
			}
		}

		public MathLayoutNode Right { set; get; }

		public Point RightOffset {
			get {
				// Right starts after Left, both margins and the operator, and is shifted up by its
				// Origin.Y to sit on the shared line.
				return new Point (Left.Size.Width + Margin + Op.Size.Width + Margin, -Right.Origin.Y);
			}
		}

		public ConstMathLayoutNode Op { set; get; }

		public Point OpOffset {
			get {
				// Op is not shifted by its Origin, so its box top sits on the shared line; its
				// height does not enter this node's height.
				return new Point (Left.Size.Width + Margin, 0);
			}
		}

		private double Margin { set; get; }

		public override void SetHighlight (Brush highlight, FontWeight weight)
		{
			base.SetHighlight (highlight, weight);

			Left.SetHighlight (highlight, weight);
			Right.SetHighlight (highlight, weight);
			Op.SetHighlight (highlight, weight);
		}

		public override void Measure ()
		{
			Left.FontSize = FontSize;
			Left.Measure ();

			Right.FontSize = FontSize;
			Right.Measure ();

			Op.FontSize = FontSize;
			Op.Measure ();

			// Example: FontSize 30 gives Margin 3; Left (Origin.Y 5, height 40) and Right
			// (Origin.Y 10, height 30) give height 10 + max(35, 20) = 45 and Origin.Y 10.
			Margin = FontSize / 10;
			Size = new Size (Left.Size.Width + Margin + Op.Size.Width + Margin + Right.Size.Width, Math.Max (Left.Origin.Y, Right.Origin.Y) + Math.Max (Left.Size.Height - Left.Origin.Y, Right.Size.Height - Right.Origin.Y));
			Origin = new Point (0, Math.Max (Left.Origin.Y, Right.Origin.Y));

			MeasureExponent ();

			MeasurePadding ();
		}

		public override void Render (Canvas canvas)
		{
			base.Render (canvas);

			Left.Position = new Point (Position.X + Origin.X + LeftOffset.X, Position.Y + Origin.Y + LeftOffset.Y);
			Left.Render (canvas);

			Op.Position = new Point (Position.X + Origin.X + OpOffset.X, Position.Y + Origin.Y + OpOffset.Y);
			Op.Render (canvas);

			Right.Position = new Point (Position.X + Origin.X + RightOffset.X, Position.Y + Origin.Y + RightOffset.Y);
			Right.Render (canvas);

			RenderExponent (canvas);
		}
	}


	/// <summary>
	/// Like the binary layout but without an operator: Left and Right are separated by a single
	/// Margin.
	/// </summary>
	public class UnaryMathLayoutNode : ExponentMathLayoutNode
	{
		public MathLayoutNode Left { set; get; }

		public Point LeftOffset {
			get {
				return new Point (0, -Left.Origin.Y);
			}
		}

		public MathLayoutNode Right { set; get; }

		public Point RightOffset {
			get {
				return new Point (Left.Size.Width + Margin, -Right.Origin.Y);
			}
		}

		private double Margin { set; get; }

		public override void SetHighlight (Brush highlight, FontWeight weight)
		{
			base.SetHighlight (highlight, weight);

			Left.SetHighlight (highlight, weight);
			Right.SetHighlight (highlight, weight);
		}

		public override void Measure ()
		{
			// Right is measured before Left; the two measurements don't depend on each other.
			Right.FontSize = FontSize;
			Right.Measure ();

			Left.FontSize = FontSize;
			Left.Measure ();

			Margin = FontSize / 10;
			Size = new Size (Left.Size.Width + Margin + Right.Size.Width, Math.Max (Left.Origin.Y, Right.Origin.Y) + Math.Max (Left.Size.Height - Left.Origin.Y, Right.Size.Height - Right.Origin.Y));
			Origin = new Point (0, Math.Max (Left.Origin.Y, Right.Origin.Y));

			MeasureExponent ();

			MeasurePadding ();
		}

		public override void Render (Canvas canvas)
		{
			base.Render (canvas);

			Left.Position = new Point (Position.X + Origin.X + LeftOffset.X, Position.Y + Origin.Y + LeftOffset.Y);
			Left.Render (canvas);

			Right.Position = new Point (Position.X + Origin.X + RightOffset.X, Position.Y + Origin.Y + RightOffset.Y);
			Right.Render (canvas);

			RenderExponent (canvas);
		}
	}



	/// <summary>
	/// Over is stacked above a rule, with Under below it. Both are centred on the rule, which is
	/// as wide as the wider one.
	/// </summary>
	public class FractMathLayoutNode : ExponentMathLayoutNode
	{
		public MathLayoutNode Over { set; get; }

		public Point OverOffset {
			get {
				// Subtracting Origin.Y cancels the parent's addition, so Over's top lands at
				// Position.Y + ExponentMargin; the width term centres it on the rule.
				return new Point (Split.X2 / 2 - Over.Size.Width / 2, ExponentMargin - Origin.Y);
			}
		}

		public MathLayoutNode Under { set; get; }

		public Point UnderOffset {
			get {
				// Under starts just below the rule's stroke and is centred the same way.
				return new Point (Split.X2 / 2 - Under.Size.Width / 2, Over.Size.Height + Split.StrokeThickness + ExponentMargin - Origin.Y);
			}
		}

		private Line Split { set; get; }

		public override void SetHighlight (Brush highlight, FontWeight weight)
		{
			base.SetHighlight (highlight, weight);

			Over.SetHighlight (highlight, weight);
			Under.SetHighlight (highlight, weight);
		}

		public override void Measure ()
		{
			Over.FontSize = FontSize;
			Over.Measure ();

			Under.FontSize = FontSize;
			Under.Measure ();

			Split = new Line ();
			// Example: FontSize 30 gives a 2-unit rule, drawn at Over's height and as wide as the
			// wider of Over and Under.
			Split.StrokeThickness = FontSize / 15;
			Split.X1 = 0;
			Split.Y1 = Over.Size.Height;
			Split.X2 = Math.Max (Over.Size.Width, Under.Size.Width);
			Split.Y2 = Split.Y1;

			Size = new Size (Split.X2, Over.Size.Height + Split.StrokeThickness + Under.Size.Height);
			// Example: Over height 40, stroke 2 and FontSize 30 give Origin.Y = 40 + 2 − 24 = 18.
			Origin = new Point (0, Over.Size.Height + Split.StrokeThickness - FontSize * 2.4 / 3);

			MeasureExponent ();

			MeasurePadding ();
		}

		public override void Render (Canvas canvas)
		{
			base.Render (canvas);

			Over.Position = new Point (Position.X + Origin.X + OverOffset.X, Position.Y + Origin.Y + OverOffset.Y);
			Over.Render (canvas);

			Split.Stroke = Foreground;
			Canvas.SetLeft (Split, Position.X + Origin.X);
			// The Line's own Y1 already holds Over's height, so the canvas top is the top of the
			// content area, below the exponent.
			Canvas.SetTop (Split, Position.Y + ExponentMargin);
			canvas.Children.Add (Split);

			Under.Position = new Point (Position.X + Origin.X + UnderOffset.X, Position.Y + Origin.Y + UnderOffset.Y);
			Under.Render (canvas);

			RenderExponent (canvas);
		}
	}


	/// <summary>
	/// Draws a radical sign as one polyline whose bar runs along the radicand's top edge, with the
	/// tick taking a third of the radicand's height in width.
	/// </summary>
	public class SquareRootMathLayoutNode : ExponentMathLayoutNode
	{
		public MathLayoutNode Radicand { set; get; }

		public Point RadicandOffset {
			get {
				// Subtracting Origin.Y cancels the parent's addition, so the radicand's top sits
				// at Top below the exponent margin, level with the bar.
				return new Point (Left, Top + ExponentMargin - Origin.Y);
			}
		}

		private Polyline Root { set; get; }

		private double Left { set; get; }

		private double Top { set; get; }

		public override void SetHighlight (Brush highlight, FontWeight weight)
		{
			base.SetHighlight (highlight, weight);

			Radicand.SetHighlight (highlight, weight);
		}

		public override void Measure ()
		{
			Radicand.FontSize = FontSize;
			Radicand.Measure ();

			// Example: radicand 30 high and FontSize 30 give Left 10 and Top 7.5, so the points
			// run (0, 28.5), (1, 27.5), (5, 37.5), (10, 7.5), then along the bar to x = 10 +
			// width.
			Left = Radicand.Size.Height / 3;
			Top = FontSize / 4;

			Root = new Polyline ();
			Root.StrokeThickness = FontSize / 15;
			Root.Points.Add (new Point (0, Top + Radicand.Size.Height * 2 / 3 + Left / 10));
			Root.Points.Add (new Point (Left / 10, Top + Radicand.Size.Height * 2 / 3));
			Root.Points.Add (new Point (Left / 2, Top + Radicand.Size.Height));
			Root.Points.Add (new Point (Left, Top));
			Root.Points.Add (new Point (Left + Radicand.Size.Width, Top));

			Origin = new Point (0, Top + Radicand.Origin.Y);
			// Height adds the stroke and FontSize/5 below the radicand; in the example above, 7.5
			// + 30 + 2 + 6 = 45.5.
			Size = new Size (Left + Radicand.Size.Width, Top + Radicand.Size.Height + Root.StrokeThickness + FontSize / 5);

			MeasureExponent ();

			MeasurePadding ();
		}

		public override void Render (Canvas canvas)
		{
			base.Render (canvas);

			Radicand.Position = new Point (Position.X + Origin.X + RadicandOffset.X, Position.Y + Origin.Y + RadicandOffset.Y);
			Radicand.Render (canvas);

			Root.Stroke = Foreground;
			Canvas.SetLeft (Root, Position.X + Origin.X);
			// Polyline points are relative to the content top, below the exponent margin, so the
			// bar's Y of Top lines up with RadicandOffset.
			Canvas.SetTop (Root, Position.Y + ExponentMargin);
			canvas.Children.Add (Root);

			RenderExponent (canvas);
		}
	}


	public class RootMathLayoutNode : SquareRootMathLayoutNode
	{
		public MathLayoutNode Degree { set; get; }

		public Point DegreeOffset {
			get {
				return new Point (0, 0);
			}
		}

		/// <summary>
		/// Passes the highlight on to Degree as well, so Degree must be set when this is called.
		/// </summary>
		public override void SetHighlight (Brush highlight, FontWeight weight)
		{
			base.SetHighlight (highlight, weight);

			Degree.SetHighlight (highlight, weight);
		}

		public override void Measure ()
		{
			base.Measure ();
		}

		public override void Render (Canvas canvas)
		{
			base.Render (canvas);
		}
	}


	/// <summary>
	/// Draws a function name, an optional exponent and base stacked just right of it, then the
	/// argument; it positions the exponent itself rather than using MeasureExponent and
	/// RenderExponent.
	/// </summary>
	public class FuncMathLayoutNode : ExponentMathLayoutNode
	{
		public ConstMathLayoutNode Function { set; get; }

		public Point FunctionOffset {
			get {
				return new Point (0, 0);
			}
		}

		public MathLayoutNode Argument { set; get; }

		public Point ArgumentOffset {
			get {
				// The argument follows the name, Margin and the wider of exponent and base,
				// shifted up by its Origin.Y onto the shared line.
				return new Point (Function.Size.Width + Margin + ExponentBaseWidth, -Argument.Origin.Y);
			}
		}

		public MathLayoutNode Base { set; get; }

		public Point BaseOffset {
			get {
				// The base's top sits at half the name's height, right after the name.
				return new Point (Function.Size.Width, Function.Size.Height / 2);
			}
		}

		private double Margin { set; get; }

		/// <summary>
		/// Replaces the inherited ExponentMargin for this class; inherited members that read
		/// ExponentMargin still see the base-class value.
		/// </summary>
		private double ExponentMargin { set; get; }

		private double ExponentBaseWidth { set; get; }

		public override void SetHighlight (Brush highlight, FontWeight weight)
		{
			base.SetHighlight (highlight, weight);

			Function.SetHighlight (highlight, weight);
			Argument.SetHighlight (highlight, weight);

			if (Base != null)
				Base.SetHighlight (highlight, weight);
		}

		public override void Measure ()
		{
			Argument.FontSize = FontSize;
			Argument.Measure ();

			Function.FontSize = FontSize;
			Function.Measure ();

			Margin = FontSize / 10;

			ExponentBaseWidth = 0;

			if (Exponent == null)
				ExponentMargin = 0;

			else {
				Exponent.FontSize = FontSize * 3 / 4;
				Exponent.Measure ();

				// Example: exponent 24 high, name 40 high, Argument.Origin.Y 0 gives max(0, 24 −
				// 20 − 0) = 4, just enough that the exponent's top is not above the box.
				ExponentMargin = Math.Max (0, Exponent.Size.Height - Function.Size.Height / 2 - Argument.Origin.Y);
				ExponentBaseWidth = Math.Max (ExponentBaseWidth, Exponent.Size.Width);
			}

			double baseHeight = 0;

			if (Base != null) {
				Base.FontSize = FontSize * 3 / 4;
				Base.Measure ();

				baseHeight = Base.Size.Height;
				ExponentBaseWidth = Math.Max (ExponentBaseWidth, Base.Size.Width);
			}

			// Height is the part above the shared line plus the tallest part below it; a name 40
			// high with a base 24 high gives max(40, 20 + 24) = 44 below the line.
			Size = new Size (Argument.Size.Width + Margin + Function.Size.Width + ExponentBaseWidth, Argument.Origin.Y + ExponentMargin + Math.Max (Math.Max (Function.Size.Height, Function.Size.Height / 2 + baseHeight), Argument.Size.Height - Argument.Origin.Y));
			Origin = new Point (0, Argument.Origin.Y + ExponentMargin);

			MeasurePadding ();
		}

		public override void Render (Canvas canvas)
		{
			base.Render (canvas);

			Function.Position = new Point (Position.X + Origin.X + FunctionOffset.X, Position.Y + Origin.Y + FunctionOffset.Y);
			Function.Render (canvas);

			Argument.Position = new Point (Position.X + Origin.X + ArgumentOffset.X, Position.Y + Origin.Y + ArgumentOffset.Y);
			Argument.Render (canvas);

			if (Exponent != null) {
				// The exponent's bottom edge sits at half the name's height, where the base's top
				// begins.
				Exponent.Position = new Point (Position.X + Origin.X + Function.Size.Width, Position.Y + Origin.Y + Function.Size.Height / 2 - Exponent.Size.Height);
				Exponent.Render (canvas);
			}

			if (Base != null) {
				Base.Position = new Point (Position.X + Origin.X + BaseOffset.X, Position.Y + Origin.Y + BaseOffset.Y);
				Base.Render (canvas);
			}
		}
	}


	/// <summary>
	/// Wraps Child in two arc-shaped brackets, each one sixth of the child's height wide.
	/// </summary>
	public class ParenthesisMathLayoutNode : ExponentMathLayoutNode
	{
		public MathLayoutNode Child { set; get; }

		public Point ChildOffset {
			get {
				return new Point (Width, ExponentMargin - Origin.Y);
			}
		}

		private Path Left { set; get; }

		private Path Right { set; get; }

		private double Width { set; get; }

		public override void SetHighlight (Brush highlight, FontWeight weight)
		{
			base.SetHighlight (highlight, weight);

			Child.SetHighlight (highlight, weight);
		}

		public override void Measure ()
		{
			Child.FontSize = FontSize;
			Child.Measure ();

			// Example: child height 36 gives Width 6, arcs of radius 36 from y 3.6 to 34.
			Width = Child.Size.Height / 6;

			PathFigure leftFigure = new PathFigure ();
			leftFigure.StartPoint = new Point (Width * 3 / 4, Child.Size.Height / 10);
			leftFigure.Segments.Add (new ArcSegment { Point = new Point (Width * 3 / 4, Child.Size.Height * 17 / 18), Size = new Size (Width * 6, Width * 6), IsLargeArc = false });

			PathGeometry leftGeometry = new PathGeometry ();
			leftGeometry.Figures.Add (leftFigure);

			Left = new Path ();
			Left.StrokeThickness = FontSize / 15;
			Left.Data = leftGeometry;

			PathFigure rightFigure = new PathFigure ();
			// The right figure runs bottom to top while the left runs top to bottom, so with the
			// same sweep setting the two arcs curve opposite ways.
			rightFigure.StartPoint = new Point (Width / 4, Child.Size.Height * 17 / 18);
			rightFigure.Segments.Add (new ArcSegment { Point = new Point (Width / 4, Child.Size.Height / 10), Size = new Size (Width * 6, Width * 6), IsLargeArc = false });

			PathGeometry rightGeometry = new PathGeometry ();
			rightGeometry.Figures.Add (rightFigure);

			Right = new Path ();
			Right.StrokeThickness = FontSize / 15;
			Right.Data = rightGeometry;

			Size = new Size (Width + Child.Size.Width + Width, Child.Size.Height);
			Origin = new Point (0, Child.Origin.Y);

			MeasureExponent ();

			MeasurePadding ();
		}

		public override void Render (Canvas canvas)
		{
			base.Render (canvas);

			Left.Stroke = Foreground;
			Canvas.SetLeft (Left, Position.X + Origin.X);
			// Arc coordinates start at the content top, below the exponent margin, matching where
			// ChildOffset puts the child.
			Canvas.SetTop (Left, Position.Y + ExponentMargin);
			canvas.Children.Add (Left);

			Child.Position = new Point (Position.X + Origin.X + ChildOffset.X, Position.Y + Origin.Y + ChildOffset.Y);
			Child.Render (canvas);

			Right.Stroke = Foreground;
			// The right bracket starts immediately after the child, inside the second Width-wide
			// column.
			Canvas.SetLeft (Right, Position.X + Origin.X + Width + Child.Size.Width);
			Canvas.SetTop (Right, Position.Y + ExponentMargin);
			canvas.Children.Add (Right);

			RenderExponent (canvas);
		}
	}


	/// <summary>
	/// Wraps Child in two vertical bars, each centred in a column one eighth of the child's height
	/// wide.
	/// </summary>
	public class AbsMathLayoutNode : ExponentMathLayoutNode
	{
		public MathLayoutNode Child { set; get; }

		public Point ChildOffset {
			get {
				return new Point (Width, ExponentMargin - Origin.Y);
			}
		}

		private Line Left { set; get; }

		private Line Right { set; get; }

		private double Width { set; get; }

		public override void SetHighlight (Brush highlight, FontWeight weight)
		{
			base.SetHighlight (highlight, weight);

			Child.SetHighlight (highlight, weight);
		}

		public override void Measure ()
		{
			Child.FontSize = FontSize;
			Child.Measure ();

			// Example: child height 40 gives Width 5, with each bar at x 2.5 running from y 4 to
			// about 37.8.
			Width = Child.Size.Height / 8;

			Left = new Line ();
			Left.StrokeThickness = FontSize / 15;
			Left.X1 = Width / 2;
			Left.Y1 = Child.Size.Height / 10;
			Left.X2 = Width / 2;
			Left.Y2 = Child.Size.Height * 17 / 18;

			// Both bars use the same local geometry; only their canvas positions in Render differ.
			Right = new Line ();
			Right.StrokeThickness = FontSize / 15;
			Right.X1 = Width / 2;
			Right.Y1 = Child.Size.Height / 10;
			Right.X2 = Width / 2;
			Right.Y2 = Child.Size.Height * 17 / 18;

			Size = new Size (Width + Child.Size.Width + Width, Child.Size.Height);
			Origin = new Point (0, Child.Origin.Y);

			MeasureExponent ();

			MeasurePadding ();
		}

		public override void Render (Canvas canvas)
		{
			base.Render (canvas);

			Left.Stroke = Foreground;
			Canvas.SetLeft (Left, Position.X + Origin.X);
			Canvas.SetTop (Left, Position.Y + ExponentMargin);
			canvas.Children.Add (Left);

			Child.Position = new Point (Position.X + Origin.X + ChildOffset.X, Position.Y + Origin.Y + ChildOffset.Y);
			Child.Render (canvas);

			Right.Stroke = Foreground;
			// The right bar's column starts after the left column and the child.
			Canvas.SetLeft (Right, Position.X + Origin.X + Width + Child.Size.Width);
			Canvas.SetTop (Right, Position.Y + ExponentMargin);
			canvas.Children.Add (Right);

			RenderExponent (canvas);
		}
	}
}
