/*
 * Resizes the designer item in this thumb's DataContext by dragging one edge, and the thumb's
 * alignments choose which edges. Bottom or Right changes only the size. Top or Left moves the
 * position and shrinks the size by the same amount, so the opposite edge stays put. The shrink
 * amount is capped at the actual size minus MinHeight or MinWidth. When the item's DataContext is
 * a ViewModelVideo, the dragged edge is also kept within 0 and the VidFile dimensions.
 */
using System; 
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;


namespace LEDController
{
    public class ResizeThumb : System.Windows.Controls.Primitives.Thumb
    {
        public ResizeThumb()
        {

            this.DragDelta += new DragDeltaEventHandler(this.ResizeThumb_DragDelta);

        }

        private void ResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            Control designerItem = this.DataContext as Control;

            if (designerItem != null)
            {
                ViewModelVideo tagobj = designerItem.DataContext as ViewModelVideo;
                double deltaVertical, deltaHorizontal;

                switch (this.VerticalAlignment)
                {
                    case System.Windows.VerticalAlignment.Bottom:
                        // A positive deltaVertical shrinks the item. For example, Height 100 at
                        // Top 950 in a 1080-high frame, dragged down 50, gives -50. Since
                        // 100+950+50 exceeds 1080, the delta becomes -30 and the bottom lands on
                        // 1080.
                        deltaVertical = Math.Min(-e.VerticalChange, designerItem.ActualHeight - designerItem.MinHeight);
                        if ( tagobj != null)
                        {
                            if (designerItem.Height + Canvas.GetTop(designerItem) - deltaVertical > tagobj.VidFile.Height)
                                deltaVertical = designerItem.Height + Canvas.GetTop(designerItem) - tagobj.VidFile.Height;
                        }
                        designerItem.Height = designerItem.Height - deltaVertical;
                        break;
                    case System.Windows.VerticalAlignment.Top:
                        deltaVertical = Math.Min(e.VerticalChange, designerItem.ActualHeight - designerItem.MinHeight);
                        if ( tagobj != null )
                        {
                            double pos = Canvas.GetTop(designerItem);
                            if (pos + deltaVertical < 0)
                                deltaVertical = -pos;
                        }

                        // Top moves down by the same amount the height shrinks, which keeps the
                        // bottom edge fixed. Stopping at 0 when dragging upward happens only in
                        // the ViewModelVideo case.
                        Canvas.SetTop(designerItem, Canvas.GetTop(designerItem) + deltaVertical);
                        designerItem.Height = designerItem.Height - deltaVertical; 
                        break;
                    default:
                        break;
                }

            switch (this.HorizontalAlignment)
            {
                case System.Windows.HorizontalAlignment.Left:
                        // This mirrors the Top case on the x-axis, keeping the right edge fixed.
                        deltaHorizontal = Math.Min(e.HorizontalChange, designerItem.ActualWidth - designerItem.MinWidth);
                        if ( tagobj != null )
                        {
                            
                            double pos = Canvas.GetLeft(designerItem);
                            if (pos + deltaHorizontal < 0)
                                deltaHorizontal = - pos;
                        }
                        Canvas.SetLeft(designerItem, Canvas.GetLeft(designerItem) + deltaHorizontal);
                        designerItem.Width = designerItem.Width - deltaHorizontal;
                    
                    break;
                case System.Windows.HorizontalAlignment.Right:
                        deltaHorizontal = Math.Min(-e.HorizontalChange, designerItem.ActualWidth - designerItem.MinWidth);
                        if ( tagobj != null )
                        {
                            if (designerItem.Width + Canvas.GetLeft(designerItem) - deltaHorizontal > tagobj.VidFile.Width)
                                deltaHorizontal = designerItem.Width + Canvas.GetLeft(designerItem) - tagobj.VidFile.Width;
                        }
                        designerItem.Width = designerItem.Width - deltaHorizontal;
                        break;
                    default:
                        break;

                }
            }

            // Marks the DragDelta routed event as handled so it does not bubble to elements
            // further up the tree.
            e.Handled = true;
        }
    }
}
