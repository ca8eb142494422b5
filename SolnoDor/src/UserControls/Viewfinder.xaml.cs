/*
 * Draws a viewfinder as eight lines, two at each corner of a quadrilateral, and moves them between
 * a default frame and a detected one. On every arrange pass the control records its size, takes
 * the developer's DefaultQuad or else a frame inset by 7% of each dimension, copies it into the
 * current quad and runs the storyboard toward it in the default color. DisplayPosition later
 * replaces the current quad with four given points, either animating the lines and their color or
 * jumping them there, and DisplayDefaultPosition animates back. BuildStoryToTarget and
 * SetupLineAnimation read mCurrentQuad and mTargetColor, so both must be set before the storyboard
 * is built.
 */
using System;
using System.Diagnostics;
using Point = Windows.Foundation.Point;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.ComponentModel;

namespace SolnoDor.UserControls {

	public partial class Viewfinder : UserControl {
		/// <summary>
		/// Size from the last arrange pass; the default insets are computed from it.
		/// </summary>
		private double mWidth, mHeight;
		/// <summary>
		/// mCurrentQuad is the animation target, mDefaultQuad the frame DisplayDefaultPosition
		/// returns to, and mUserDefaultQuad the value set through DefaultQuad, null until set.
		/// </summary>
		private Geometry.Quadrilateral mCurrentQuad, mDefaultQuad, mUserDefaultQuad;
		/// <summary>
		/// Starts true, so DisplayDefaultPosition does nothing until DisplayPosition has been
		/// called at least once.
		/// </summary>
		private bool mCurrentQuadIsDefault = true;


		/// <summary>
		/// Default animation duration
		/// </summary>
		private Duration mAnimationDuration = TimeSpan.FromMilliseconds(500);

		/// <summary>
		/// Color to animate to.
		/// </summary>
		private Color mTargetColor = Color.FromArgb(255, 255, 0, 0);


		/// <summary>
		/// Gets or sets the duration of the animation to the end position (when document boundaries are detected).
		/// </summary>
		/// <value>The duration of the animation.</value>
		public Duration AnimationDuration {
			get {
				return mAnimationDuration;
			}
			set {
				mAnimationDuration = value;
			}
		}

		/// <summary>
		/// Gets or sets the easing function for animation.
		/// </summary>
		/// <value>The easing function.</value>
		private IEasingFunction mEasingFunction = new SineEase();

		/// <summary>
		/// Reaches the lines only through the StrokeThickness setter; changing the field alone
		/// changes nothing on screen.
		/// </summary>
		private int mStrokeThickness = 4;

		private int mStrokeLength = 60;

		/// <summary>
		/// mDefaultColor is the target whenever the frame is default or detection did not succeed;
		/// mDetectedColor is used only for DetectionStatus.SUCCESS.
		/// </summary>
		private Color mDefaultColor = Color.FromArgb(255, 255, 0, 0);
        private Color mDetectedColor = Color.FromArgb(255, 0, 255, 0);

		public Viewfinder() {
			InitializeComponent();
		}

		#region Public properties

		public Color DefaultColor {
			get {
				return mDefaultColor;
			}
			set {
				mDefaultColor = value; 
			}
		}

        public Color DetectedColor {
			get {
				return mDetectedColor;
			}
			set {
				mDetectedColor = value; 
			}
		}


		public SolnoDor.UserControls.Geometry.Quadrilateral DefaultQuad {
			get {
				return mUserDefaultQuad;
			}

			// Outside the design tool the new quad is only stored and takes effect at the next
			// arrange pass.
			set {
				mUserDefaultQuad = value;
				if (DesignerProperties.IsInDesignTool) {
					DisplayDefaultPosition();
				}
			}
		}

		/// <summary>
		/// Gets or sets the width of the stroke.
		/// </summary>
		/// <value>The width of the stroke.</value>
		public int StrokeThickness {
			get {
				return mStrokeThickness;
			}

			// Applied to all eight lines at once so the corners stay uniform.
			set {
				mStrokeThickness = value;

				mUpperLeftToLowerLeft.StrokeThickness = mStrokeThickness;
				mUpperLeftToUpperRight.StrokeThickness = mStrokeThickness;

				mUpperRightToLowerRight.StrokeThickness = mStrokeThickness;
				mUpperRightToUpperLeft.StrokeThickness = mStrokeThickness;

				mLowerRightToLowerLeft.StrokeThickness = mStrokeThickness;
				mLowerRightToUpperRight.StrokeThickness = mStrokeThickness;

				mLowerLeftToLowerRight.StrokeThickness = mStrokeThickness;
				mLowerLeftToUpperLeft.StrokeThickness = mStrokeThickness;
			}
		}
		/// <summary>
		/// Gets or sets the length of the individual stroke.
		/// </summary>
		/// <value>The length of the stroke.</value>
		public int StrokeLength {
			get {
				return mStrokeLength;
			}
			set {
				mStrokeLength = value;

				// Each stroke keeps its start point and its end moves along one axis toward the
				// inside of the frame; for example, with length 60 a stroke starting at X1 = 400
				// that extends left gets X2 = 340.
				mUpperLeftToLowerLeft.Y2 = mUpperLeftToLowerLeft.Y1 + mStrokeLength;
				mUpperLeftToUpperRight.X2 = mUpperLeftToUpperRight.X1 + mStrokeLength;

				mUpperRightToLowerRight.Y2 = mUpperRightToLowerRight.Y1 + mStrokeLength;
				mUpperRightToUpperLeft.X2 = mUpperRightToUpperLeft.X1 - mStrokeLength;

				mLowerLeftToLowerRight.X2 = mLowerLeftToLowerRight.X1 + mStrokeLength;
				mLowerLeftToUpperLeft.Y2 = mLowerLeftToUpperLeft.Y1 - mStrokeLength;

				mLowerRightToLowerLeft.X2 = mLowerRightToLowerLeft.X1 - mStrokeLength;
				mLowerRightToUpperRight.Y2 = mLowerRightToUpperRight.Y1 - mStrokeLength;
			}
		}
		#endregion

		private void InitializeDefaultLinePositions(Size finalSize) {
            mWidth = finalSize.Width;
            mHeight = finalSize.Height;

			// Write() has to be called; a Log that is never written throws from its finalizer.
			Log.Debug("Viewfinder size is {0}x{1}", mWidth, mHeight).Write(); 
			// defaultVerticalInset comes from the width and defaultHorizontalInset from the
			// height.
			double defaultVerticalInset = 0.07 * mWidth;
			double defaultHorizontalInset = 0.07 * mHeight;

			// if no quad is set by developer, compute default
			if (mUserDefaultQuad == null) {
				// Example: for 480x800 the insets are 33.6 and 56, so the casts pass 56, 744, 33
				// and 446.
				mDefaultQuad = new SolnoDor.UserControls.Geometry.Quadrilateral((int)defaultHorizontalInset, (int)(mHeight - defaultHorizontalInset), (int)defaultVerticalInset, (int)(mWidth - defaultVerticalInset));
			} else {
				mDefaultQuad = mUserDefaultQuad;
			}

			// make clone of this quad
			mCurrentQuad = mDefaultQuad.Clone();

			// The default color is the target here, so a detected color is animated back on each
			// arrange.
			mTargetColor = mDefaultColor;
			BuildStoryToTarget();
		}

		/// <summary>
		/// Positions the lines to current Quad
		/// </summary>
		private void PositionLinesToCurrentQuad() {
			// Each UI line takes the location of the matching line of mCurrentQuad at once,
			// without animation.
			mUpperLeftToLowerLeft.CopyLocation(mCurrentQuad.UpperLeftToLowerLeftLine);
			mUpperLeftToUpperRight.CopyLocation(mCurrentQuad.UpperLeftToUpperRightLine);

			mUpperRightToLowerRight.CopyLocation(mCurrentQuad.UpperRightToLowerRightLine);
			mUpperRightToUpperLeft.CopyLocation(mCurrentQuad.UpperRightToUpperLeftLine);

			mLowerRightToLowerLeft.CopyLocation(mCurrentQuad.LowerRightToLowerLeftLine);
			mLowerRightToUpperRight.CopyLocation(mCurrentQuad.LowerRightToUpperRightLine);

			mLowerLeftToLowerRight.CopyLocation(mCurrentQuad.LowerLeftToLowerRightLine);
			mLowerLeftToUpperLeft.CopyLocation(mCurrentQuad.LowerLeftToUpperLeftLine);
		}

		protected override Size ArrangeOverride(Size finalSize) {
			// The size returned by the base arrange, not the one offered, sets the default frame.
			finalSize = base.ArrangeOverride(finalSize);
			// Runs on every arrange pass, so a relayout resets the current quad to the default and
			// restarts the animation toward it.
			InitializeDefaultLinePositions(finalSize);
			return finalSize;
		}

		/// <summary>
		/// Fills five consecutive storyboard children from storyBoardStartIndex: DoubleAnimations
		/// for X1, X2, Y1 and Y2, then a ColorAnimation, each running from the line's present value
		/// to the target line's value or mTargetColor. The children must have that order and type,
		/// and from.Stroke must be a SolidColorBrush, or a cast throws.
		/// </summary>
		private void SetupLineAnimation(Line from, Line to, int storyBoardStartIndex) {

			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex]).From = from.X1;
			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex]).To = to.X1;
			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex]).Duration = mAnimationDuration;
			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex]).EasingFunction = mEasingFunction;

			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex + 1]).From = from.X2;
			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex + 1]).To = to.X2;
			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex + 1]).Duration = mAnimationDuration;
			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex + 1]).EasingFunction = mEasingFunction;

			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex + 2]).From = from.Y1;
			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex + 2]).To = to.Y1;
			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex + 2]).Duration = mAnimationDuration;
			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex + 2]).EasingFunction = mEasingFunction;

			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex + 3]).From = from.Y2;
			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex + 3]).To = to.Y2;
			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex + 3]).Duration = mAnimationDuration;
			((DoubleAnimation)mStoryboard.Children[storyBoardStartIndex + 3]).EasingFunction = mEasingFunction;

			((ColorAnimation)mStoryboard.Children[storyBoardStartIndex + 4]).From = ((SolidColorBrush)from.Stroke).Color;
			((ColorAnimation)mStoryboard.Children[storyBoardStartIndex + 4]).To = mTargetColor;
			((ColorAnimation)mStoryboard.Children[storyBoardStartIndex + 4]).Duration = mAnimationDuration;
			((ColorAnimation)mStoryboard.Children[storyBoardStartIndex + 4]).EasingFunction = mEasingFunction;
		}

		private void BuildStoryToTarget() {

			// animate just once, not infinitely!
			mStoryboard.RepeatBehavior = new RepeatBehavior(1.0);
			// The calls below use start indices 0 to 35 in steps of 5, so the storyboard needs at
			// least 40 children.
			Log.Info("Number of storyboard children: {0}", mStoryboard.Children.Count).Write();

			SetupLineAnimation(mUpperLeftToUpperRight, mCurrentQuad.UpperLeftToUpperRightLine, 0);
			SetupLineAnimation(mUpperRightToUpperLeft, mCurrentQuad.UpperRightToUpperLeftLine, 5);
			SetupLineAnimation(mLowerLeftToLowerRight, mCurrentQuad.LowerLeftToLowerRightLine, 10);
			SetupLineAnimation(mLowerRightToLowerLeft, mCurrentQuad.LowerRightToLowerLeftLine, 15);
			SetupLineAnimation(mUpperLeftToLowerLeft, mCurrentQuad.UpperLeftToLowerLeftLine, 20);
			SetupLineAnimation(mUpperRightToLowerRight, mCurrentQuad.UpperRightToLowerRightLine, 25);
			SetupLineAnimation(mLowerLeftToUpperLeft, mCurrentQuad.LowerLeftToUpperLeftLine, 30);
			SetupLineAnimation(mLowerRightToUpperRight, mCurrentQuad.LowerRightToUpperRightLine, 35);


			mStoryboard.Begin();
		}

		/// <summary>
		/// Animates to position defined by parameters.
		/// </summary>
		/// <param name="target">The new position for the viewfinder</param> 
		private void AnimateToQuad(SolnoDor.UserControls.Geometry.Quadrilateral target) {
			// A null target is ignored and leaves mCurrentQuad and the animation as they were.
			if (target != null) {
				mCurrentQuad = target;
				BuildStoryToTarget();
			}
		}

		#region Public Methods

		public void DisplayDefaultPosition() {
			// Repeated calls while already at the default do nothing.
			if (!mCurrentQuadIsDefault) {
				mCurrentQuadIsDefault = true;
				mTargetColor = mDefaultColor;
				AnimateToQuad(mDefaultQuad);
			}
		}

		/// <summary>
		/// The four points replace the current quad; with animated false the lines jump there and
		/// keep their present color.
		/// </summary>
		public void DisplayPosition(Point upperLeft, Point upperRight, Point lowerLeft, Point lowerRight, DetectionStatus detectionStatus, bool animated = true) {

			// Any status other than SUCCESS still moves the frame to the given points, only in the
			// default color.
			if (detectionStatus == DetectionStatus.SUCCESS) {
				mTargetColor = mDetectedColor;
			} else  {
				mTargetColor = mDefaultColor;
			}

			var newQuad = new Geometry.Quadrilateral(upperLeft, upperRight, lowerLeft, lowerRight);
			mCurrentQuadIsDefault = false;
			if (animated) {

				AnimateToQuad(newQuad);

			} else {
				// Without animation the lines jump to the new quad, and the color target is not
				// applied. The storyboard is stopped first, so the values it holds from its last run
				// no longer cover the lines' own coordinates.
				mCurrentQuad = newQuad;
				mStoryboard.Stop();
				PositionLinesToCurrentQuad();
			}

		}
		#endregion
	}
}
