/*
 * WPF multi-binding converters that turn a cell's (R,G,B) tuple and a brightness factor into a
 * fill brush, a black-or-white contrast brush, or display text. All three read the same inputs:
 * values[0] is the tuple and values[1] is a double factor. In gray mode they also read values[2]
 * and values[3] as bytes and pass them with Item1 to UIDataTable.CalcFinalGrayValue. In color mode
 * each channel goes through UIDataTable.CalcFinalValue. An all-zero tuple returns a fixed result
 * before the factor is read, and IsGray, set from outside, picks the branch.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;


namespace LEDController
{
    /// <summary>
    /// Produces the cell background. In gray mode it returns a shared cached brush; in color mode
    /// it builds a new brush for each call.
    /// </summary>
    public class BrushConverter : IMultiValueConverter
    {
        // 灰度色板
        static private readonly SolidColorBrush[] GrayscaleBrushes = (from int c in Enumerable.Range(0, 0x100)
                                                                      select new Func<SolidColorBrush>(() =>
                                                                      {
                                                                          // The immediately invoked lambda runs once for each
                                                                          // value c from 0 to 255, so GrayscaleBrushes[v] is
                                                                          // the gray brush with all channels equal to v.
                                                                          var B = new SolidColorBrush(Color.FromRgb((byte)c, (byte)c, (byte)c));
                                                                          // Frozen brushes are immutable and usable from any
                                                                          // thread, which matters because one instance is
                                                                          // shared by every gray cell with that value.
                                                                          B.Freeze();
                                                                          return B;
                                                                      })()).ToArray();

        /// <summary>
        /// Only the binding owner can set this; the getter is private, so the flag is read only
        /// inside Convert.
        /// </summary>
        public bool IsGray { private get; set; }   // 是否为灰度

        // DataTable数值转换器
        public Object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only values[1] is tested for UnsetValue; Binding.DoNothing leaves the target's
            // current value in place until the factor is available.
            if (values[1] == DependencyProperty.UnsetValue)
                return Binding.DoNothing;

            var RGB = values[0] as Tuple<byte, byte, byte>;
            // Pure black stays black whatever the factor, and no other value is read.
            if (RGB.Item1 == 0 &&
                RGB.Item2 == 0 &&
                RGB.Item3 == 0)
            {
                return Brushes.Black;
            }

            var GValue = (Double)values[1];
            Byte R, G, B;
            if (IsGray)
            {
                var wbMin = (Byte)values[2];
                var wbMax = (Byte)values[3];
                // CalcFinalGrayValue's result is assigned to a Byte in BrushInverter, so V is
                // 0..255 and always a valid index into the 256-entry table.
                var V = UIDataTable.CalcFinalGrayValue(RGB.Item1, GValue, wbMin, wbMax);
                return GrayscaleBrushes[V];
            }
            else
            {
                // Channels are scaled independently, for example (10,200,30) with one factor; the
                // result brush is frozen but not cached.
                R = UIDataTable.CalcFinalValue(RGB.Item1, GValue);
                G = UIDataTable.CalcFinalValue(RGB.Item2, GValue);
                B = UIDataTable.CalcFinalValue(RGB.Item3, GValue);
                var cb = new SolidColorBrush(Color.FromRgb(R, G, B));
                cb.Freeze();
                return cb;
            }
        }

        

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// 颜色转换反色刷子用。
    /// Convert(元组，亮度系数)
    /// </summary>
    public class BrushInverter : IMultiValueConverter
    {
        /// <summary>
        /// Chooses whether only Item1 with the two extra bytes, or all three channels, decide the
        /// contrast color.
        /// </summary>
        public bool IsGray { private get; set; }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values[1] == DependencyProperty.UnsetValue)
                return Binding.DoNothing;

            var RGB = values[0] as Tuple<byte, byte, byte>;
            if (RGB.Item1 == 0 &&
                RGB.Item2 == 0 &&
                RGB.Item3 == 0)
            {
                // White is the contrast color for the black that BrushConverter returns for an
                // all-zero tuple.
                return Brushes.White;
            }

            Byte R, G, B;
            var GValue = (Double)values[1];
            if (IsGray)
            {
                var wbMin = (Byte)values[2];
                var wbMax = (Byte)values[3];
                var col = UIDataTable.CalcFinalGrayValue(RGB.Item1, GValue, wbMin, wbMax);
                // The gray result fills all three channels so the same brightness threshold below
                // serves both modes.
                R = G = B = col;
            }
            else
            {
                R = UIDataTable.CalcFinalValue(RGB.Item1, GValue);
                G = UIDataTable.CalcFinalValue(RGB.Item2, GValue);
                B = UIDataTable.CalcFinalValue(RGB.Item3, GValue);
            }
            // Byte addition is done in int, so there is no overflow. A sum of 384 or more (average
            // of at least 128) gets black text: (200,100,90) sums to 390 and gives black, while
            // (100,100,100) sums to 300 and gives white.
            if (R + G + B >= 128 * 3)
                return Brushes.Black;
            else
                return Brushes.White;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class ColorTextConverter : IMultiValueConverter
    {
        public bool IsGray { private get; set; }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values[1] == DependencyProperty.UnsetValue)
                return Binding.DoNothing;

            var RGB = values[0] as Tuple<byte, byte, byte>;
            if (RGB.Item1 == 0 &&
                RGB.Item2 == 0 &&
                RGB.Item3 == 0)
            {
                // The zero shortcut keeps the same shape as the other branches: one number in gray
                // mode, three space-separated numbers in color mode.
                return IsGray ? "0" : "0 0 0";
            }

            var GValue = (Double)values[1];

            if (IsGray)
            {
                Byte wbMin = (Byte)values[2];
                Byte wbMax = (Byte)values[3];
                // Gray mode shows a single value derived from Item1 only, matching the index
                // GrayscaleBrushes uses.
                return String.Format("{0}", UIDataTable.CalcFinalGrayValue(
                    RGB.Item1, GValue, wbMin, wbMax));
            }
            else
            {
                return String.Format("{0} {1} {2}", UIDataTable.CalcFinalValue(RGB.Item1, GValue),
                                                    UIDataTable.CalcFinalValue(RGB.Item2, GValue),
                                                    UIDataTable.CalcFinalValue(RGB.Item3, GValue));
            }
        }

        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
