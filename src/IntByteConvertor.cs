/*
 * Converters between byte-based cell data and the int an editor works with. ByteTupleIntConverter
 * maps a gray tuple to its Item1 and back to an equal-channel tuple, and ByteIntConverter maps a
 * plain byte. Convert gives 0 for unexpected input, while ConvertBack returns Binding.DoNothing
 * for unknown types and lets Convert.ToByte throw OverflowException for out-of-range numbers.
 */
using System;
using System.Windows.Data;

namespace LEDController
{
    public class ByteTupleIntConverter : IValueConverter
    {
        // Tuple<byte, byte, byte> => Int
        public object Convert(
           object value,
           Type targetType,
            object parameter,
            System.Globalization.CultureInfo
            culture)
        {
            var val = value as Tuple<byte, byte, byte>;
            if (val == null)
                return 0;
            // Only Item1 is used, since gray tuples carry the same value in every channel.
            return System.Convert.ToInt32(val.Item1);
        }

        // INT => Tuple<byte, byte, byte>
        // >255时会抛出错误而导致Xceed单元格进入编辑状态
        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo
            culture)
        {
            if (value is int)
            {
                // The single byte is copied into all three channels, so 17 becomes (17,17,17).
                var G = System.Convert.ToByte((int)value);
                return new Tuple<byte, byte, byte>(G, G, G);
            }
            else if (value is double)
            {
                // Convert.ToByte(double) rounds to the nearest integer with ties to even, so 12.5
                // becomes 12 and 13.5 becomes 14; values outside 0..255 throw.
                var G = System.Convert.ToByte((double)value);
                return new Tuple<byte, byte, byte>(G, G, G);
            }
            // Other types, such as a string or a long, leave the source unchanged.
            return Binding.DoNothing;
        }
    }

    public class ByteIntConverter : IValueConverter
    {
        // Byte <-> Int
        public object Convert(
           object value,
           Type targetType,
            object parameter,
            System.Globalization.CultureInfo
            culture)
        {
            byte val;
            // Only a boxed byte is accepted; a boxed int here would show as 0.
            if (value is byte)
                val = (byte)value;
            else
                return 0;
            return System.Convert.ToInt32(val);
        }

        // INT => byte
        // >255时会抛出错误而导致Xceed单元格进入编辑状态
        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo
            culture)
        {
            int val;
            // Only a boxed int is converted; Convert.ToByte(int) throws for anything outside
            // 0..255, such as 256.
            if (value is int)
                val = (int)value;
            else
                return Binding.DoNothing;
            return System.Convert.ToByte(val);
        }
    }
}
