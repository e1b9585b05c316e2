/*
 * Builds a DrawingBrush that paints a progress bar as a row of 6-unit bricks with 2-unit gaps in
 * the given foreground brush. It expects five values in order: brush, indeterminate flag, width,
 * height and current value. Any missing or wrongly typed value, or a width or height that is not
 * positive and finite, returns null. In determinate mode bricks fill the width. In indeterminate
 * mode, extra bricks sit to the left of the origin and a TranslateTransform animation steps them
 * rightwards forever.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LEDController
{
    public class ProgressBarBrushConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Extract the incoming values
            if ((values == null) || (values.Length != 5))
                return null;
            // A five-element array can still hold nulls, so each entry is checked before GetType
            // is called on it.
            if ((values[0] == null) || (values[1] == null) ||
                (values[2] == null) || (values[3] == null) ||
                (values[4] == null))
                return null;
            if (!typeof(Brush).IsAssignableFrom(values[0].GetType()))
                return null;
            if (!typeof(Boolean).IsAssignableFrom(values[1].GetType()))
                return null;
            if (!typeof(Double).IsAssignableFrom(values[2].GetType()))
                return null;
            if (!typeof(Double).IsAssignableFrom(values[3].GetType()))
                return null;
            if (!typeof(Double).IsAssignableFrom(values[4].GetType()))
                return null;

            var foreground = values[0] as Brush;
            var isIndeterminate = (Boolean)values[1];
            var width = (Double)values[2];
            var height = (Double)values[3];
            var progressBarValue = (Double)values[4];
            // Zero, negative, infinite or NaN sizes would give a degenerate or unbounded Rect, so
            // no brush is made.
            if ((width <= 0.0) || Double.IsInfinity(width) || Double.IsNaN(width) ||
                (height <= 0.0) || Double.IsInfinity(height) || Double.IsNaN(height))
                return null;

            // Create the resulting brush
            var brush = new DrawingBrush();
            // With identical absolute Viewbox and Viewport and Stretch.None, one drawing unit maps
            // to one unit of the target, with no scaling or tiling.
            brush.Viewbox = brush.Viewport = new Rect(0.0, 0.0, width, height);
            brush.ViewboxUnits = brush.ViewportUnits = BrushMappingMode.Absolute;
            brush.TileMode = TileMode.None;
            brush.Stretch = Stretch.None;
            var group = new DrawingGroup();
            var context = group.Open();

            // Draw the bricks (combined with a header for the indeterminate state)
            var currentPoint = 0.0;
            const double BrickWidth = 6.0;
            const double Gap = 2.0;
            // Each brick plus its gap occupies 8 units.
            const double Step = BrickWidth + Gap;
            if (isIndeterminate)
            {
                // For width 100, cnt = ceil(12.5) = 13, start = -104 and offsetX = 30, so the view
                // spans x from -104 to 30.
                var cnt = (Int32)Math.Ceiling(width / Step);
                var start = -cnt * Step;
                var offsetX = width * 0.3;
                brush.Viewbox = new Rect(start,
                    0.0,
                    offsetX - start,
                    height);
                brush.Viewport = new Rect(start,
                    0.0,
                    offsetX - start,
                    height);
                var translate = new TranslateTransform();
                // cnt keyframes spread evenly over cnt × 100 ms move X to 8, 16, …, cnt × 8. The
                // result is one discrete 8-unit jump every 100 ms, which keeps the brick pattern
                // aligned.
                var anim = new DoubleAnimationUsingKeyFrames()
                {
                    Duration = new Duration(TimeSpan.FromMilliseconds(cnt * 100)),
                    RepeatBehavior = RepeatBehavior.Forever
                };
                for (var i = 1; i <= cnt; i++)
                {
                    var x = i * Step;
                    anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(x, KeyTime.Uniform));
                }
                translate.BeginAnimation(TranslateTransform.XProperty, anim);
                brush.Transform = translate;
                // This draws the strip left of the origin; with start -104, bricks begin at x =
                // -104, -96, …, -8, 13 bricks in all.
                while (currentPoint + BrickWidth < -start)
                {
                    context.DrawRectangle(foreground, null, new Rect(start + currentPoint, 0.0, BrickWidth, height));
                    currentPoint += Step;
                }
                // After the strip, only the first 30% of the width gets bricks. For width 100 that
                // is bricks at 0, 8 and 16, since 24 + 6 is not below 30.
                width = offsetX;
                currentPoint = 0.0;
            }
            // The strict comparison leaves out a brick that would touch or cross the edge. For
            // width 100, bricks are drawn at 0 through 88 and currentPoint ends at 96.
            while (currentPoint + BrickWidth < width)
            {
                context.DrawRectangle(foreground, null, new Rect(currentPoint, 0.0, BrickWidth, height));
                currentPoint += Step;
            }
            var delta = width - currentPoint;
            // The leftover sliver, 4 units for width 100, is filled only in determinate mode and
            // only when the value equals the width within 0.00001.
            if ((!isIndeterminate) && (delta > 0.0) && (Math.Abs(width - progressBarValue) < 0.00001))
                context.DrawRectangle(foreground, null, new Rect(currentPoint, 0.0, delta, height));

            // Return the brush
            context.Close();
            // The drawing content is committed by Close just above, before the group is attached
            // to the brush.
            brush.Drawing = group;
            return brush;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // The brush cannot be mapped back to its inputs, so null is returned.
            return null;
        }
    }
}
