/*
 * Provides a Canvas used as the selection surface for video items, with a static selection model,
 * a mouse-over counter and a FieldColor attached property. Selecting adds an element to one shared
 * collection and sets its ElementIsSelected flag. Deselecting resets its FieldColor to the
 * registered default and removes it from the collection. Children entering or leaving are
 * deselected, and a leaving child is also marked as not under the mouse so the counter drops.
 * MoveThumb reads the selection count and the Max fields to move one item or the whole group.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System;
using System.Windows.Media;
using System.Windows.Documents.Serialization;

namespace LEDController
{
    public class CanvasWithSelection : Canvas
    {
        public static VideoEditingMode EditMode = VideoEditingMode.NONE;  // Mode d'édition

        /// <summary>
        /// The registered name comes from stripping "Property" from the field name, giving
        /// MouseIsOverObject.
        /// </summary>
        public static readonly DependencyProperty MouseIsOverObjectProperty = 
            DependencyProperty.RegisterAttached(
            nameof(MouseIsOverObjectProperty).Replace("Property", ""), typeof(bool),
            typeof(CanvasWithSelection), new PropertyMetadata(false, 
                new PropertyChangedCallback(
                    (d, e) =>
                    {
                        // This runs only when the value actually changes. It adds one for each
                        // true and takes one for each false, but never goes below zero.
                        MouseOverObjectCount += (bool)e.NewValue ? 1 : (MouseOverObjectCount>0 ? -1 : 0);
                    })));
        /// <summary>
        /// Counts the elements currently flagged MouseIsOverObject. Setting false on an element
        /// that is already false raises no change, so the count is untouched.
        /// </summary>
        public static int MouseOverObjectCount = 0;

        /// <summary>
        /// These are the static room a group move has left on each side. MoveThumb moves value
        /// between opposite pairs, so each pair's sum stays the same.
        /// </summary>
        public static int MaxLeft = 0;
        public static int MaxRight = 0;
        public static int MaxTop = 0;
        public static int MaxBottom = 0;

        /// <summary>
        /// Uses the same strict test as CanvasAutoSized.CheckRectOverlap: W and H act as far edges,
        /// so a shared border is not an overlap.
        /// </summary>
        public static bool CheckRectOverlap(int X1, int X2, int W1, int W2, int Y1, int Y2, int H1, int H2)
        {
            return ((W1 > X2) && (W2 > X1) && (H1 > Y2) && (H2 > Y1));
        }
        public static bool GetMouseIsOverObject(DependencyObject obj)
        {
            return (bool)obj.GetValue(MouseIsOverObjectProperty);
        }
        public static void SetMouseIsOverObject(DependencyObject obj, bool value)
        {
            obj.SetValue(MouseIsOverObjectProperty, value);
        }
        public static int CurLeft = 0;
        public static int CurRight = 0;
        public static int CurTop = 0;
        public static int CurBottom = 0;

        public static readonly DependencyProperty ElementIsSelectedProperty =
            DependencyProperty.RegisterAttached(
            nameof(ElementIsSelectedProperty).Replace("Property", ""), typeof(bool),
            typeof(CanvasWithSelection), new PropertyMetadata(false));

        static ObservableCollection<DependencyObject> _selectedItems = new ObservableCollection<DependencyObject>();

        public static bool GetElementIsSelected(DependencyObject element)
        {
            return (bool)element.GetValue(ElementIsSelectedProperty);
        }
        /// <summary>
        /// Deselecting writes the FieldColor default brush as a local value rather than clearing
        /// it, and then removes the element from the shared collection. Selecting adds the element
        /// at most once.
        /// </summary>
        public static void SetElementIsSelected(DependencyObject element, bool value)
        {
            if (value == false)
                SetFieldColor(element, FieldColorProperty.DefaultMetadata.DefaultValue as SolidColorBrush);

            if (value && !_selectedItems.Contains(element))
                _selectedItems.Add(element);
            else if (value == false && _selectedItems.Contains(element))
                _selectedItems.Remove(element);
            element.SetValue(ElementIsSelectedProperty, value);
        }

        private static void _SetElementIsSelected(DependencyObject element, bool value)
        {
            if (value == false)
                SetFieldColor(element, FieldColorProperty.DefaultMetadata.DefaultValue as SolidColorBrush);

            element.SetValue(ElementIsSelectedProperty, value);
        }

        /// <summary>
        /// The private setter is used inside the loop because it leaves the collection unchanged,
        /// which a foreach over that collection requires; Clear then empties it.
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
        /// <summary>
        /// Returns the live shared collection, so callers see later changes and must not change the
        /// selection while enumerating it.
        /// </summary>
        public static ObservableCollection<DependencyObject> GetAllElementIsSelected()
        {
            if (_selectedItems == null)
                return new ObservableCollection<DependencyObject>();
            return _selectedItems;
        }
        /// <summary>
        /// An element that was already selected is first deselected in the loop, losing its field
        /// color, and then selected again.
        /// </summary>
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

        public static readonly DependencyProperty FieldColorProperty =
            DependencyProperty.RegisterAttached(
            nameof(FieldColorProperty).Replace("Property", ""), typeof(Brush),
            typeof(CanvasWithSelection), new PropertyMetadata(
                new SolidColorBrush(Color.FromArgb(0X80,0XFF,0XFF,0XFF))
                ));
        public static void SetFieldColor(DependencyObject element, Brush value)
        {
            element.SetValue(FieldColorProperty, value);
        }


        /// <param name="visualAdded">
        /// The visual that was added.
        /// </param>
        /// <param name="visualRemoved">
        /// The visual that was removed.
        /// </param>
        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            if (visualAdded != null)
            {
                SetElementIsSelected(visualAdded, false);
            }
            if (visualRemoved != null)
            {
                SetElementIsSelected(visualRemoved, false);
                // Clearing the mouse-over flag makes MouseOverObjectCount drop for a child that is
                // removed while flagged.
                SetMouseIsOverObject(visualRemoved, false);
            }

            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
        }

    }
}
