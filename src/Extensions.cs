using System.Windows;
using System.Windows.Media;

namespace LEDController
{
    public static class Extensions
    {
        /// <summary>
        /// Nearest parent of type T in the visual tree (logical tree for content elements), or
        /// null when there is none. The child itself is not considered.
        /// </summary>
        public static T FindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = GetParent(child);
            while (parent != null)
            {
                T found = parent as T;
                if (found != null)
                    return found;
                parent = GetParent(parent);
            }
            return null;
        }

        private static DependencyObject GetParent(DependencyObject child)
        {
            if (child == null)
                return null;
            if (child is Visual || child is System.Windows.Media.Media3D.Visual3D)
                return VisualTreeHelper.GetParent(child);
            return LogicalTreeHelper.GetParent(child);
        }
    }
}
