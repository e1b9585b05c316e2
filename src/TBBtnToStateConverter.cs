/*
 * Maps the current TBEditingMode to a checked state for the button named by the binding parameter,
 * and maps a button back to its mode.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace LEDController
{
    public class TBBtnToStateConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            if (value != null && parameter != null)
            {
                TBEditingMode gmVal = (TBEditingMode)value;
                string par = parameter as string;

                return par == "BtnDraw" ? gmVal == TBEditingMode.DRAW : par == "BtnEdit" ? gmVal == TBEditingMode.EDIT : false;
            }
            else
                return false;
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            string par = parameter as string;
            // Uses only the parameter, not the toggled value: BtnDraw gives DRAW, BtnEdit gives
            // EDIT, and anything else gives NONE.
            return par == "BtnDraw" ? TBEditingMode.DRAW : par == "BtnEdit" ? TBEditingMode.EDIT : TBEditingMode.NONE;

        }
    }
}
