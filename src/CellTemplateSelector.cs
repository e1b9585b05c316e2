/*
 * Multi-binding converter that picks one of four DataTemplates from two bools: values[0] selects
 * gray or RGB, and values[1] selects whether cell values are shown. The templates are supplied
 * through the four properties, and an unassigned one comes back as null.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LEDController
{
    public class CellTemplateSelector : IMultiValueConverter
    {
        private DataTemplate _Gray;
        private DataTemplate _GrayWithValues;
        private DataTemplate _Rgb;
        private DataTemplate _RgbWithValues;

        public System.Windows.DataTemplate Gray { get { return _Gray; } set { _Gray = value; } }
        public System.Windows.DataTemplate GrayWithValues { get { return _GrayWithValues; } set { _GrayWithValues = value; } }
        public System.Windows.DataTemplate Rgb { get { return _Rgb; } set { _Rgb = value; } }
        public System.Windows.DataTemplate RgbWithValues { get { return _RgbWithValues; } set { _RgbWithValues = value; } }

        public object Convert(object[] values,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // If either flag is not yet resolved, the current template is kept rather than casting
            // UnsetValue to bool.
            if (values[0] == DependencyProperty.UnsetValue ||
                values[1] == DependencyProperty.UnsetValue)
                return Binding.DoNothing;
            var isGray = (bool)values[0];
            var showVal = (bool)values[1];
            // For example, (false,true) gives RgbWithValues and (true,false) gives Gray.
            if (isGray == false)
            {
                if (showVal == false)
                    return Rgb;
                else
                    return RgbWithValues;
            }
            else
            {
                if (showVal == false)
                    return Gray;
                else
                    return GrayWithValues;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
