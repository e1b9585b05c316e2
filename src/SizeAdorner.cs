/*
 * An adorner that hosts one Control as its only visual child, with the adorned designer item as
 * that control's DataContext, and arranges it over the adorned element's full bounds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;




namespace LEDController
{
    public class SizeAdorner : Adorner
    {

        Control chrome;
        VisualCollection visuals;

        public SizeAdorner(ContentControl designerItem) : base(designerItem)
        {

            this.SnapsToDevicePixels = true;
            chrome = new Control { DataContext = designerItem };
            this.visuals = new VisualCollection(this) { chrome };

        }


        protected override int VisualChildrenCount
        {
            get { return this.visuals.Count; }
        }


        protected override Visual GetVisualChild(int index)
        {
            return visuals[index];
        }


        protected override Size ArrangeOverride(Size arrangeBounds)
        {

            // The chrome fills the whole arrange rectangle, starting at the adorner's origin.
            this.chrome.Arrange(new Rect(new Point(0, 0), arrangeBounds));
            return arrangeBounds;
        }
    }
}
