/*
 * Handles a left mouse press on a Grid bound to a canvas item. An unselected item becomes the only
 * selection. Pressing an item that is part of a multiple selection stores the group's smallest
 * left and top offsets in CanvasAutoSized and resets its Cur values to zero.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;

namespace LEDController
{
    public partial class EmulDictionary : ResourceDictionary
    {
        private void EmRectMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Grid emrect = sender as Grid;
            if (emrect == null)
                return;
            ContentControl contentControl = emrect.DataContext as ContentControl;
            if (contentControl == null)
                return;

            if (!CanvasAutoSized.GetElementIsSelected(contentControl)) //left-clicked isn't part of selection
            {
                CanvasAutoSized.SetOnlyElementIsSelected(contentControl);
                return;
            }
            else
            {
                if (CanvasAutoSized.GetAllElementIsSelected().Count > 1) //def it's part of selection and selection is multiple
                {
                    var group = CanvasAutoSized.GetAllElementIsSelected();

                    // Min never sees an empty group here, since the count is above one; items at
                    // left 40 and 25 give MaxLeft 25, while right and bottom take the fixed 5000
                    // rather than values derived from the group.
                    CanvasAutoSized.MaxLeft = Convert.ToInt32(group.Min(o => Canvas.GetLeft(o as Control)));
                    CanvasAutoSized.MaxTop = Convert.ToInt32(group.Min(o => Canvas.GetTop(o as Control)));
                    CanvasAutoSized.MaxRight = 5000;
                    CanvasAutoSized.MaxBottom = 5000;

                    CanvasAutoSized.CurLeft = 0;
                    CanvasAutoSized.CurRight = 0;
                    CanvasAutoSized.CurTop = 0;
                    CanvasAutoSized.CurBottom = 0;
                }
            }
        }
    }
}
