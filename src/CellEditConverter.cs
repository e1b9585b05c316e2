/*
 * Converters for editing one table cell in place. Convert shows one channel of the cell's (R,G,B)
 * tuple as text, or "--" for a null cell. ConvertBack parses the typed text as a byte and writes a
 * new tuple directly into MainWindow.Instance.CRC at MainWindow.CellEditInRow and CellEditInCol,
 * so those positions must already name the edited cell. Both ConvertBack methods return
 * Binding.DoNothing, so the direct write to CRC is their only effect on the data.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace LEDController
{
    public class CellEditConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return "--";
            }
            else
            {
                // The converter parameter picks the channel; any parameter other than "R", "G" or
                // "B" shows "--".
                if (parameter as String == "R")
                {
                    return (value as Tuple<byte, byte, byte>).Item1.ToString();
                }
                else if (parameter as String == "G")
                {
                    return (value as Tuple<byte, byte, byte>).Item2.ToString();
                }
                else if (parameter as String == "B")
                {
                    return (value as Tuple<byte, byte, byte>).Item3.ToString();
                }
                return "--";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string && parameter is string && MainWindow.Instance.CRC != null)
            {
                // The current tuple is read first so the two channels not being edited keep their
                // values.
                Tuple<byte, byte, byte> val = MainWindow.Instance.CRC[MainWindow.CellEditInRow][MainWindow.CellEditInCol];
                Tuple<byte, byte, byte> newval = null;
                var str = value as string;
                Byte b;
                // Text that is not a whole number in 0..255, such as "300" or "-1", returns here
                // without writing, and also without reaching EndEdit below.
                if (!Byte.TryParse(str, out b))
                {
                    return Binding.DoNothing;
                }
                if (parameter as string == "R")
                {
                    // Tuples are immutable, so each edit builds a fresh tuple with one channel
                    // replaced.
                    newval = new Tuple<byte, byte, byte>(b, val.Item2, val.Item3);
                }
                else if (parameter as string == "G")
                {
                    newval = new Tuple<byte, byte, byte>(val.Item1, b, val.Item3);
                }
                else if (parameter as string == "B")
                {
                    newval = new Tuple<byte, byte, byte>(val.Item1, val.Item2, b);
                }
                if (newval != null)
                {
                    MainWindow.Instance.CRC[MainWindow.CellEditInRow][MainWindow.CellEditInCol] =
                        newval;
                }
            }
            // EndEdit runs whether or not the guard above passed, including when the parameter
            // matched no channel.
            MainWindow.Instance.TableGrid.EndEdit();
            return Binding.DoNothing;
        }
    }

    public class CellEditGrayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                return (value as Tuple<byte, byte, byte>).Item1.ToString();
            }
            else
            {
                return "--";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string && parameter is string && MainWindow.Instance.CRC != null)
            {
                var str = value as string;
                Byte b;
                if (!Byte.TryParse(str, out b))
                {
                    return Binding.DoNothing;
                }
                // Gray cells hold the same value in all three channels, so typing "42" stores
                // (42,42,42).
                Tuple<byte, byte, byte> newval = new Tuple<byte, byte, byte>(b, b, b);
                MainWindow.Instance.CRC[MainWindow.CellEditInRow][MainWindow.CellEditInCol] =
                    newval;
            }
            // Unlike the RGB version, this path does not call EndEdit on the grid.
            return Binding.DoNothing;
        }
    }
}
