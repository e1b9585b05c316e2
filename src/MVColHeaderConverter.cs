/*
 * Builds a column header label from the frame duration collection. The header cell's column index
 * picks a byte from the collection in values[1], and that byte indexes Helper.FrameDurStr to get
 * the text. values[0] is not read. A missing cell, a wrong type, an out-of-range index or any
 * exception all give "-".
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Data;
using Xceed.Wpf.DataGrid;

namespace LEDController
{
    public class MVColHeaderConverter : IMultiValueConverter
    {
        public object Convert(object[] values,
            Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            //values[1] => IMG_Frame.FrameDurColl
            //values[2] => column
            try
            {
                var col = values[2] as ColumnManagerCell;
                if (col != null)
                {
                    var fdc = values[1] as ObservableCollection<Byte>;
                    if (fdc != null)
                    {
                        // The label depends on the column's position in the grid, not on any value
                        // stored in the column.
                        int ind = col.ParentColumn.Index;
                        // Indexes outside the collection on either side give "-". For example,
                        // with Count 3, index 3 gives "-" and index 2 gives FrameDurStr[fdc[2]].
                        return fdc.Count - 1 < ind || ind < 0 ? "-" :
                            Helper.FrameDurStr[fdc[ind]];
                    }
                }
                    
                return "-";
                
            }
            catch (Exception)
            {
                // This also turns lookup failures, such as a duration byte with no entry in
                // FrameDurStr, into "-".
                return "-";
            }
            
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
