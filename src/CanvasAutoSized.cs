/*
 * Provides a Canvas that sizes itself to the furthest right and bottom edges of its children, plus
 * a static selection model built on an ElementIsSelected attached property. Selecting an element
 * flags it and adds it to one collection shared by every instance. Deselecting resets its
 * CanvasWithSelection field color and removes it from that collection. MoveThumbEmul reads the
 * selection count to choose between moving one item and shifting the whole group. It also limits
 * each group step by MaxLeft, MaxRight, MaxTop and MaxBottom and updates them as the group moves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LEDController
{
    public class CanvasAutoSized : Canvas
    {
        /// <summary>
        /// These are static, so every instance shares them. MoveThumbEmul shifts value between each
        /// opposite pair, which keeps MaxLeft + MaxRight and MaxTop + MaxBottom constant while
        /// dragging.
        /// </summary>
        public static int MaxLeft = 0;
        public static int MaxRight = 0;
        public static int MaxTop = 0;
        public static int MaxBottom = 0;

        public static int CurLeft = 0;
        public static int CurRight = 0;
        public static int CurTop = 0;
        public static int CurBottom = 0;

        /// <summary>
        /// Returns true only when the ranges strictly intersect on both axes, comparing each W and
        /// H as a far edge. For example, X1=0, W1=10, X2=10, W2=20 gives 10 &gt; 10, which is
        /// false, so touching edges do not count.
        /// </summary>
        public static bool CheckRectOverlap(int X1, int X2, int W1, int W2, int Y1, int Y2, int H1, int H2)
        {
            return ((W1 > X2) && (W2 > X1) && (H1 > Y2) && (H2 > Y1));
        }

        public static readonly DependencyProperty ElementIsSelectedProperty =
            DependencyProperty.RegisterAttached("ElementIsSelected", typeof(bool),
            typeof(CanvasAutoSized), new PropertyMetadata(false));

        static ObservableCollection<DependencyObject> _selectedItems = new ObservableCollection<DependencyObject>();

        /// <summary>
        /// Keeps the flag and the shared collection in step: an element is added only once, and a
        /// false on an element not in the collection only resets its color and flag.
        /// </summary>
        public static void SetElementIsSelected(DependencyObject element, bool value)
        {
            if (value == false)
                CanvasWithSelection.SetFieldColor(element, CanvasWithSelection.FieldColorProperty.DefaultMetadata.DefaultValue as SolidColorBrush);

            if (value && !_selectedItems.Contains(element))
                _selectedItems.Add(element);
            else if (value == false && _selectedItems.Contains(element))
                _selectedItems.Remove(element);
            element.SetValue(ElementIsSelectedProperty, value);
        }
        private static void _SetElementIsSelected(DependencyObject element, bool value)
        {
            if (value == false)
                CanvasWithSelection.SetFieldColor(element, CanvasWithSelection.FieldColorProperty.DefaultMetadata.DefaultValue as SolidColorBrush);

            element.SetValue(ElementIsSelectedProperty, value);
        }
        public static bool GetElementIsSelected(DependencyObject element)
        {
            return (bool)element.GetValue(ElementIsSelectedProperty);
        }
        /// <summary>
        /// The loop uses the private setter because it leaves the collection alone, and changing an
        /// ObservableCollection inside a foreach over it throws; Clear then empties it.
        /// </summary>
        public static void SetNoElementIsSelected()
        {
            if (_selectedItems != null)
            {
                foreach (var el in _selectedItems)
                    _SetElementIsSelected(el, false);
                _selectedItems.Clear();
            }
        }
        public static ObservableCollection<DependencyObject> GetAllElementIsSelected()
        {
            if (_selectedItems == null)
                return new ObservableCollection<DependencyObject>();
            return _selectedItems;
        }
        public static void SetOnlyElementIsSelected(DependencyObject element)
        {
            if (_selectedItems != null)
            {
                foreach (var el in _selectedItems)
                    _SetElementIsSelected(el, false);
                _selectedItems.Clear();
                SetElementIsSelected(element, true);
            }
        }

        public static readonly DependencyProperty BorderColorProperty =
            DependencyProperty.RegisterAttached("BorderColor", typeof(Brush),
            typeof(CanvasAutoSized), new PropertyMetadata(new SolidColorBrush(Color.FromArgb(0XFF, 0X80, 0X80, 0XFF))));

        public static void SetFieldColor(DependencyObject element, Brush value)
        {
            element.SetValue(BorderColorProperty, value);
        }

        /// <summary>
        /// Any child entering or leaving is forced to unselected, so a removed child is dropped
        /// from the shared collection.
        /// </summary>
        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            if (visualAdded != null)
            {
                SetElementIsSelected(visualAdded, false);
            }
            if (visualRemoved != null)
            {
                SetElementIsSelected(visualRemoved, false);
            }

            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
        }

        protected override Size MeasureOverride(Size constraint)
        {
            base.MeasureOverride(constraint);
            // With no children the canvas asks for 1x1, since Max over an empty sequence would
            // throw.
            if (InternalChildren.Count == 0)
                return new Size(1, 1);

            // An unset Canvas.Left or Canvas.Top is NaN; Canvas places such a child at 0, so it
            // counts as 0 here.
            double w = InternalChildren.OfType<System.Windows.UIElement>().Max(i => i.DesiredSize.Width + (double.IsNaN(Canvas.GetLeft(i)) ? 0 : Canvas.GetLeft(i)));
            double h = InternalChildren.OfType<System.Windows.UIElement>().Max(i => i.DesiredSize.Height + (double.IsNaN(Canvas.GetTop(i)) ? 0 : Canvas.GetTop(i)));
            // A child 100 wide at Left 30 and one 50 wide at Left 120 give Max(130, 170), so the
            // width is 170.
            return new Size(w, h);
        }
    }
}
