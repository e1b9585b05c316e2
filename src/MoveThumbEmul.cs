/*
 * Moves items on a CanvasAutoSized when this thumb is dragged, using the CanvasAutoSized selection
 * and Max fields rather than those of CanvasWithSelection. A single selected item follows the drag
 * and is kept at or above zero on both axes, with no upper limit. A group moves by a rounded
 * whole-pixel step that the Max fields limit. When the drag ends, the parent canvas is remeasured
 * so its size follows the new positions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;


namespace LEDController
{
    public class MoveThumbEmul : System.Windows.Controls.Primitives.Thumb
    {
        public MoveThumbEmul()
        {

            this.DragDelta += new DragDeltaEventHandler(this.MoveThumb_DragDelta);
            this.DragCompleted += new DragCompletedEventHandler(this.MoveThumbEmul_DragCompleted);
        }

        private void MoveThumbEmul_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // InvalidateMeasure marks the canvas for a new measure, and UpdateLayout runs that
            // pass at once. MeasureOverride then recomputes the size from the children's new Left
            // and Top.
            var parent = this.FindParent<CanvasAutoSized>();
            parent.InvalidateMeasure();
            parent.UpdateLayout();
        }

        private void MoveThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {

            if ( CanvasAutoSized.GetAllElementIsSelected().Count == 1 ) {
                Control designerItem = this.DataContext as Control;

                if (designerItem != null)
                {
                    double left = Canvas.GetLeft(designerItem) + e.HorizontalChange;
                    double top = Canvas.GetTop(designerItem) + e.VerticalChange;

                    // There is no right or bottom bound here; instead the canvas extends to the
                    // item when it is remeasured after the drag.
                    if (left <= 0) left = 0;
                    if (top <= 0) top = 0;

                    Canvas.SetLeft(designerItem, left);
                    Canvas.SetTop(designerItem, top);
                }
            }
            else
            {
                int nbMoveX = 0, nbMoveY = 0;
                int xIntStep = Convert.ToInt32(e.HorizontalChange);
                int yIntStep = Convert.ToInt32(e.VerticalChange);
                if (xIntStep < 0)
                {
                    // A step larger than the remaining room moves by exactly that room, which then
                    // becomes zero.
                    nbMoveX = xIntStep > -(CanvasAutoSized.MaxLeft) ? xIntStep : -CanvasAutoSized.MaxLeft;
                    CanvasAutoSized.MaxLeft = CanvasAutoSized.MaxLeft + nbMoveX;
                    CanvasAutoSized.MaxRight = CanvasAutoSized.MaxRight - nbMoveX;
                }
                else if (e.HorizontalChange > 0)
                {
                    nbMoveX = xIntStep < CanvasAutoSized.MaxRight ? xIntStep :CanvasAutoSized.MaxRight;
                    CanvasAutoSized.MaxLeft = CanvasAutoSized.MaxLeft + nbMoveX;
                    CanvasAutoSized.MaxRight = CanvasAutoSized.MaxRight - nbMoveX;
                }
                if (yIntStep < 0)
                {
                    nbMoveY = yIntStep > -(CanvasAutoSized.MaxTop) ? yIntStep : -CanvasAutoSized.MaxTop;
                    CanvasAutoSized.MaxTop = CanvasAutoSized.MaxTop + nbMoveY;
                    CanvasAutoSized.MaxBottom = CanvasAutoSized.MaxBottom - nbMoveY;
                }
                else if (yIntStep > 0)
                {
                    // For example, MaxTop 0 and MaxBottom 12 with a step of 20 give a move of 12,
                    // leaving MaxTop 12 and MaxBottom 0.
                    nbMoveY = yIntStep < CanvasAutoSized.MaxBottom ? yIntStep : CanvasAutoSized.MaxBottom;
                    CanvasAutoSized.MaxTop = CanvasAutoSized.MaxTop + nbMoveY;
                    CanvasAutoSized.MaxBottom = CanvasAutoSized.MaxBottom - nbMoveY;
                }
                foreach (Control nextItem in CanvasAutoSized.GetAllElementIsSelected())
                {

                    if (nbMoveX != 0)
                        Canvas.SetLeft(nextItem, Canvas.GetLeft(nextItem) + nbMoveX);
                    if (nbMoveY != 0)
                        Canvas.SetTop(nextItem, Canvas.GetTop(nextItem) + nbMoveY);
                }
            }
        }
    }
}
