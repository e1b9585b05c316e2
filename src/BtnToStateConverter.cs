/*
 * Maps the current VideoEditingMode to a checked state for the button named by the binding
 * parameter, and maps a button back to the mode it selects.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace LEDController
{
    public class BtnToStateConverter : IValueConverter
    {

        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            if (value != null && parameter != null)
            {
                VideoEditingMode gmVal = (VideoEditingMode)value;
                string par = parameter as string;

                // True only when the parameter names the button whose mode is current; an unknown
                // parameter yields false.
                return par == "BtnDraw" ? gmVal == VideoEditingMode.DRAW : par == "BtnEdit" ? gmVal == VideoEditingMode.EDIT : false;
            }
            else
                return false;
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            string par = parameter as string;
            return par == "BtnDraw" ? VideoEditingMode.DRAW : par == "BtnEdit" ? VideoEditingMode.EDIT : VideoEditingMode.NONE;

        }
    }
}
