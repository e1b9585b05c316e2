/*
 * Moves designer items on a CanvasWithSelection when this thumb is dragged. With exactly one
 * selected element, it moves the item in its DataContext and keeps it inside the video frame when
 * that item's own DataContext is a ViewModelVideo. Otherwise it shifts every selected item by the
 * same whole-pixel step, which is limited by the shared Max fields and updates them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LEDController
{
    public class MoveThumb : System.Windows.Controls.Primitives.Thumb
    {
        public MoveThumb()
        {

            this.DragDelta += new DragDeltaEventHandler(this.MoveThumb_DragDelta);

        }

        private void MoveThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {

            if (CanvasWithSelection.GetAllElementIsSelected().Count == 1)
            {
                Control designerItem = this.DataContext as Control;

                if (designerItem != null)
                {
                    double left = Canvas.GetLeft(designerItem) + e.HorizontalChange;
                    double top = Canvas.GetTop(designerItem) + e.VerticalChange;

                    // The lower clamps run first and the frame clamps after, so for an item wider
                    // or taller than the frame the frame clamp decides. For example, with a frame
                    // width of 1920 and an ActualWidth of 200, a new left of 1800 becomes 1720.
                    if (left <= 0) left = 0;
                    if (top <= 0) top = 0;

                    ViewModelVideo tagobj = designerItem.DataContext as ViewModelVideo;
                    if (tagobj != null)
                    {
                        if (left + designerItem.ActualWidth > tagobj.VidFile.Width)
                            left = tagobj.VidFile.Width - designerItem.ActualWidth;
                        if (top + designerItem.ActualHeight > tagobj.VidFile.Height)
                            top = tagobj.VidFile.Height - designerItem.ActualHeight;
                    }

                    Canvas.SetLeft(designerItem, left);
                    Canvas.SetTop(designerItem, top);
                }
            }
            else
           {
                int nbMoveX = 0, nbMoveY = 0;
                // Convert.ToInt32 rounds the deltas to whole pixels, with halves rounding to even:
                // 2.5 gives 2, and a change under 0.5 moves nothing.
                int xIntStep = Convert.ToInt32(e.HorizontalChange);
                int yIntStep = Convert.ToInt32(e.VerticalChange);
               if (xIntStep < 0)
                {
                    // The step is capped at the room on the left. For example, MaxLeft 5, MaxRight
                    // 40 and a step of -8 give a move of -5, leaving MaxLeft 0 and MaxRight 45.
                    nbMoveX = xIntStep > -(CanvasWithSelection.MaxLeft) ? xIntStep : -CanvasWithSelection.MaxLeft;
                    CanvasWithSelection.MaxLeft = CanvasWithSelection.MaxLeft + nbMoveX;
                    CanvasWithSelection.MaxRight = CanvasWithSelection.MaxRight - nbMoveX;
                }
                else if (e.HorizontalChange > 0)
                {
                    nbMoveX = xIntStep < CanvasWithSelection.MaxRight ? xIntStep : CanvasWithSelection.MaxRight;
                    CanvasWithSelection.MaxLeft = CanvasWithSelection.MaxLeft + nbMoveX;
                    CanvasWithSelection.MaxRight = CanvasWithSelection.MaxRight - nbMoveX;
                }
                if (yIntStep < 0)
                {
                    nbMoveY = yIntStep > -(CanvasWithSelection.MaxTop) ? yIntStep : -CanvasWithSelection.MaxTop;
                    CanvasWithSelection.MaxTop = CanvasWithSelection.MaxTop + nbMoveY;
                    CanvasWithSelection.MaxBottom = CanvasWithSelection.MaxBottom - nbMoveY;
                }
                else if (yIntStep > 0)
                {
                    nbMoveY = yIntStep < CanvasWithSelection.MaxBottom ? yIntStep : CanvasWithSelection.MaxBottom;
                    CanvasWithSelection.MaxTop = CanvasWithSelection.MaxTop + nbMoveY;
                    CanvasWithSelection.MaxBottom = CanvasWithSelection.MaxBottom - nbMoveY;
                }
                // The loop casts each selected element to Control. Every element gets the same
                // integer offset, so the items keep their layout relative to each other.
                foreach (Control nextItem in CanvasWithSelection.GetAllElementIsSelected())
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
