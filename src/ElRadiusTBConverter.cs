/*
 * Maps a cell to an emulator radius. Item1 of the tuple, the double factor and the two bytes in
 * values[2] and values[3] go through UIDataTable.CalcFinalGrayValue, and the result indexes
 * EmulWND.RadEmArray. Each input is type-checked in turn, and any null, unset or wrongly typed
 * value falls through to 0.0.
 */
using System;
using System.Windows.Data;

namespace LEDController
{
    public class ElRadiusTBConverter : IMultiValueConverter
    {
        public object Convert(object[] values,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // values[0] => MainWindow.CRC[ridx][cidx] 原始值， (R,G,B)
            // values[1] => GrayScaleValue 亮度系数
            var vals = values[0] as Tuple<byte, byte, byte>;
            if (vals != null)
            {
                var gv = values[1];
                double GValue;
                // The `is` checks reject DependencyProperty.UnsetValue as well as other types, so
                // no cast here can throw.
                if (gv is double)
                {
                    GValue = (double)gv;
                    gv = values[2];
                    if (gv is byte)
                    {
                        byte wbMin = (byte)gv;
                        gv = values[3];
                        if (gv is byte)
                        {
                            Byte wbMax = (byte)gv;
                            // The gray result is a byte-range value 0..255 used directly as the
                            // array index; RGB cells use only their first channel.
                            int ind = UIDataTable.CalcFinalGrayValue(vals.Item1, GValue, wbMin, wbMax);
                            return EmulWND.RadEmArray[ind];
                        }
                    }
                }
            }
            // A radius of 0.0 is the fallback for every rejected input.
            return 0.0d;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
